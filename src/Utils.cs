using System.Windows.Forms;
using System.Timers;

public static class Utils
{
    public static int swp(byte a, byte b, byte c, byte d)
    {
        byte A = a;
        int B = b;
        int C = c;
        int D = d;

        // A last byte of 0x80 or more sets bit 31, giving a negative result.
        return A + (B << 8) + (C << 16) + (D << 24);
    }  

    public static int byte_swap(byte a, byte b)
    {
        byte A = a;
        int B = b;

        // Result always lies in 0..65535; bytes 0x34,0x12 give 0x1234.
        return A + (B << 8);
    }
}
