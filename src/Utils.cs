/*
 * Builds integers from bytes given lowest first, e.g. byte_swap(0x34, 0x12) returns 0x1234.
 */
using System.Windows.Forms;
using System.Timers;

public static class Utils
{
    public static int swp(byte a, byte b, byte c, byte d)
    {
        // A d of 128 or more sets the sign bit, so the result is negative.
        return a + (b << 8) + (c << 16) + (d << 24);
    }  

    public static int byte_swap(byte a, byte b)
    {
        return a + (b << 8);
    }
}
