using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds test files byte by byte.
/// </summary>
public class Bin : List<byte>
{
    public Bin b(params int[] v)
    {
        foreach (int x in v) Add((byte)x);
        return this;
    }
    public Bin s(string t)
    {
        foreach (char c in t) Add((byte)c);
        return this;
    }
    public Bin be16(int v) { return b(v >> 8, v); }
    public Bin be32(int v) { return b(v >> 24, v >> 16, v >> 8, v); }
    public Bin le16(int v) { return b(v, v >> 8); }
    public Bin le32(int v) { return b(v, v >> 8, v >> 16, v >> 24); }
    public Bin add(IEnumerable<byte> d) { AddRange(d); return this; }
    // IFF chunk: big-endian size, padded to an even length.
    public Bin iff(string id, Bin d)
    {
        s(id).be32(d.Count).add(d);
        if ((d.Count & 1) == 1) b(0);
        return this;
    }
    // RIFF chunk: little-endian size.
    public Bin riff(string id, Bin d) { return s(id).le32(d.Count).add(d); }
}

public static class Program
{
    [DllImport("libc")]
    static extern void _exit(int status);

    // Mono may abort at shutdown while xunit's exit watchdog starts its timer, so the process
    // ends here once the results are written.
    public static int Main(string[] args)
    {
        int rc = Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
        Console.Out.Flush();
        _exit(rc);
        return rc;
    }
}

public static class T
{
    public const int white = -1, light = unchecked((int)0xFFC0C0C0), dark = unchecked((int)0xFF606060), black = unchecked((int)0xFF000000);

    public static string file(string ext, Bin data)
    {
        string dir = Path.Combine(Path.GetTempPath(), "melrefen_tests");
        Directory.CreateDirectory(dir);
        string fn = Path.Combine(dir, Guid.NewGuid().ToString("N") + "." + ext);
        File.WriteAllBytes(fn, data.ToArray());
        return fn;
    }

    public static int[] pixels(Image img)
    {
        Bitmap bmp = (Bitmap)img;
        int[] p = new int[bmp.Width * bmp.Height];
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                p[y * bmp.Width + x] = bmp.GetPixel(x, y).ToArgb();
        return p;
    }

    public static int[] argb(params uint[] c)
    {
        return Array.ConvertAll(c, v => unchecked((int)v));
    }

    public static int[] repeat(int n, params int[] c)
    {
        List<int> l = new List<int>();
        foreach (int v in c)
            for (int i = 0; i < n; i++) l.Add(v);
        return l.ToArray();
    }

    public static Thread player(View v)
    {
        return (Thread)typeof(View).GetField("backgroundThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v);
    }

    // Opens an animation and waits (bounded) for its player to end; returns the last frame shown.
    public static int[] play(View v, string fn)
    {
        Assert.True(v.open_media(fn));
        Assert.True(player(v).Join(10000));
        return pixels(v.pictureBox.Image);
    }

    public static void menu(View v, string text)
    {
        v.actionPerformed(new ToolStripMenuItem(text), EventArgs.Empty);
    }
}
