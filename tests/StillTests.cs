using System.Drawing;
using Xunit;
using static T;

public class StillTests
{
    [Fact]
    public void pic_shows_four_greys_and_unknown_extension_changes_nothing()
    {
        View v = new View("");
        Assert.True(v.open_media(file("pic", new Bin().b(0, 0, 4, 2, 0, 0, 0, 0, 0x1B, 0xE4))));
        Image shown = v.pictureBox.Image;
        string title = v.Text;
        Assert.Equal(new Size(4, 2), shown.Size);
        Assert.Equal(new[] { white, light, dark, black, black, dark, light, white }, pixels(shown));

        Assert.False(v.open_media(file("txt", new Bin().s("hello"))));
        Assert.Same(shown, v.pictureBox.Image);
        Assert.Equal(title, v.Text);
    }

    [Fact]
    public void cvi_decodes_each_encoding()
    {
        Bin[] packs = {
            new Bin().b(0x1B, 0xE4),            // 0 raw
            new Bin().b(1, 0x1B, 1, 0xE4),      // 1 RLE
            new Bin().b(0xFF, 1, 0xE4),         // 2 Delta over the dictionary byte
            new Bin().b(2, 0x1B, 0xE4)          // 3 Delta II
        };
        for (int enc = 0; enc < 4; enc++) {
            Bin f = new Bin().s("cvim").be16(8).be16(1).b(0, 0, 0, 0).be16(enc).b(0x1B, 0, 0, 0).be16(packs[enc].Count).add(packs[enc]);
            View v = new View("");
            Assert.True(v.open_media(file("cvi", f)));
            Assert.Equal(new[] { white, light, dark, black, black, dark, light, white }, pixels(v.pictureBox.Image));
        }
    }

    static Bin planar(int[] row, int depth)
    {
        int bytes = ((row.Length + 15) / 16) * 2;
        Bin d = new Bin();
        for (int p = 0; p < depth; p++) {
            byte[] line = new byte[bytes];
            for (int x = 0; x < row.Length; x++)
                if (((row[x] >> p) & 1) == 1) line[x / 8] |= (byte)(0x80 >> (x % 8));
            d.add(line);
        }
        return d;
    }

    static int[] ilbm(int w, int h, int depth, int comp, Bin before, Bin body, int mask = 0)
    {
        Bin form = new Bin().s("ILBM")
            .iff("BMHD", new Bin().be16(w).be16(h).be16(0).be16(0).b(depth, mask, comp, 0).be16(0).b(1, 1).be16(w).be16(h))
            .add(before).iff("BODY", body);
        View v = new View("");
        Assert.True(v.open_media(file("iff", new Bin().iff("FORM", form))));
        return pixels(v.pictureBox.Image);
    }

    [Fact]
    public void iff_byterun1_with_row_padding()
    {
        Bin cmap = new Bin().iff("CMAP", new Bin().b(0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255));
        Bin body = new Bin()
            .b(3, 0xFF, 0x00, 0xF0, 0x00).b(3, 0x0F, 0x00, 0xF0, 0x00)   // row 0, literal runs
            .b(0xFD, 0x00).b(0xFD, 0xAA);                                 // row 1, repeat runs
        int r = unchecked((int)0xFFFF0000), g = unchecked((int)0xFF00FF00), bl = unchecked((int)0xFF0000FF);
        int[] want = new int[40];
        for (int x = 0; x < 20; x++) {
            want[x] = x < 4 ? r : (x < 8 || x >= 16) ? bl : black;
            want[20 + x] = (x & 1) == 0 ? g : black;
        }
        Assert.Equal(want, ilbm(20, 2, 2, 1, cmap, body));

        // An odd-sized annotation is padded, and each row's mask plane follows its image plane.
        Bin anno = new Bin().iff("ANNO", new Bin().s("abc")).iff("CMAP", new Bin().b(0, 0, 0, 255, 255, 255));
        Bin masked = new Bin().b(0xF0, 0, 0xFF, 0xFF).b(0x0F, 0, 0xFF, 0xFF);
        Assert.Equal(new[] { white, white, white, white, black, black, black, black, black, black, black, black, white, white, white, white },
                     ilbm(8, 2, 1, 0, anno, masked, 1));
    }

    [Fact]
    public void iff_uncompressed_ham6_24bit_and_extra_half_bright()
    {
        Bin two = new Bin().iff("CMAP", new Bin().b(0, 0, 0, 255, 255, 255));
        Assert.Equal(repeat(4, white, black), ilbm(8, 1, 1, 0, two, planar(new[] { 1, 1, 1, 1, 0, 0, 0, 0 }, 1)));

        Bin ham = new Bin().iff("CAMG", new Bin().be32(0x800)).iff("CMAP", new Bin().b(0, 0, 0, 0x10, 0x20, 0x30).add(new byte[42]));
        Assert.Equal(argb(0xFF102030, 0xFFFF2030, 0xFFFF5530, 0xFFFF55AA),
                     ilbm(4, 1, 6, 0, ham, planar(new[] { 1, 0x2F, 0x35, 0x1A }, 6)));

        Assert.Equal(argb(0xFF123456, 0xFFABCDEF), ilbm(2, 1, 24, 0, new Bin(), planar(new[] { 0x563412, 0xEFCDAB }, 24)));

        Bin pal = new Bin().add(new byte[9]).b(0x80, 0x40, 0x20).add(new byte[84]);
        Bin ehb = new Bin().iff("CAMG", new Bin().be32(0x80)).iff("CMAP", pal);
        Assert.Equal(argb(0xFF804020, 0xFF402010), ilbm(2, 1, 6, 0, ehb, planar(new[] { 3, 35 }, 6)));
        Bin ehb_after = new Bin().iff("CMAP", pal).iff("CAMG", new Bin().be32(0x80));
        Assert.Equal(argb(0xFF804020, 0xFF402010), ilbm(2, 1, 6, 0, ehb_after, planar(new[] { 3, 35 }, 6)));
    }

    [Fact]
    public void qoi_decodes_every_op()
    {
        Bin f = new Bin().s("qoif").be32(4).be32(2).b(4, 0)
            .b(0xFE, 10, 20, 37)            // RGB
            .b(0xFF, 50, 60, 70, 128)       // RGBA
            .b(0x3A)                        // INDEX of the first pixel
            .b(0x5B)                        // DIFF -1, 0, +1
            .b(0xA8, 0x5A)                  // LUMA dg +8, dr-dg -3, db-dg +2
            .b(0xC2)                        // RUN of 3
            .b(0, 0, 0, 0, 0, 0, 0, 1);
        View v = new View("");
        Assert.True(v.open_media(file("qoi", f)));
        Assert.Equal(argb(0xFF0A1425, 0xFF323C46, 0xFF0A1425, 0xFF091426, 0xFF0E1C30, 0xFF0E1C30, 0xFF0E1C30, 0xFF0E1C30),
                     pixels(v.pictureBox.Image));
    }

    [Fact]
    public void scr_shows_ink_paper_and_bright_and_wrong_length_is_refused()
    {
        byte[] scr = new byte[6912];
        scr[0] = 0x80;                          // (0,0) set
        scr[256 + 32 + 1] = 0x01;               // (15,9) set: line 1 of cell row 1
        scr[2048 + 4 * 256 + 4 * 32] = 0x40;    // (1,100) set: middle third
        scr[6143] = 0x01;                       // (255,191) set: last byte
        scr[6144] = 0x0A;                       // cell (0,0): blue paper, red ink
        scr[6144 + 32 + 1] = 0x46;              // cell (1,1): bright, black paper, yellow ink
        scr[6144 + 12 * 32] = 0x3C;             // cell (12,0): white paper, green ink
        scr[6911] = 0x45;                       // cell (23,31): bright, black paper, cyan ink
        View v = new View("");
        Assert.True(v.open_media(file("scr", new Bin().add(scr))));
        Bitmap b = (Bitmap)v.pictureBox.Image;
        Assert.Equal(new Size(256, 192), b.Size);
        int[] got = { b.GetPixel(0, 0).ToArgb(), b.GetPixel(1, 0).ToArgb(), b.GetPixel(15, 9).ToArgb(), b.GetPixel(14, 9).ToArgb(),
                      b.GetPixel(1, 100).ToArgb(), b.GetPixel(0, 100).ToArgb(), b.GetPixel(255, 191).ToArgb(), b.GetPixel(254, 191).ToArgb() };
        Assert.Equal(argb(0xFFD70000, 0xFF0000D7, 0xFFFFFF00, 0xFF000000, 0xFF00D700, 0xFFD7D7D7, 0xFF00FFFF, 0xFF000000), got);

        Assert.False(v.open_media(file("scr", new Bin().add(new byte[6911]))));
        Assert.Same(b, v.pictureBox.Image);
    }

    [Fact]
    public void wrong_magic_is_refused_and_leaves_picture_and_title()
    {
        View v = new View("");
        Assert.True(v.open_media(file("pic", new Bin().b(0, 0, 4, 1, 0, 0, 0, 0, 0x1B))));
        Image shown = v.pictureBox.Image;
        string title = v.Text;
        foreach (string ext in new[] { "cvi", "cvc", "qoi", "iff", "anim" }) {
            Assert.False(v.open_media(file(ext, new Bin().s("FORMxxxxJUNK").add(new byte[60]))));
            Assert.Same(shown, v.pictureBox.Image);
            Assert.Equal(title, v.Text);
        }
        // A file cut short is refused the same way.
        foreach (string ext in new[] { "pic", "cvi", "iff", "anim", "fli", "cvc", "avi" }) {
            Assert.False(v.open_media(file(ext, new Bin().s("FO"))));
            Assert.Same(shown, v.pictureBox.Image);
        }
    }
}
