/*
 * Converts a 6912-byte screen dump into a 256x192 buffer of four-byte pixels. load reads the file,
 * checks its size and calls cydraw, which first expands the 6144 bitmap bytes into ink or paper
 * flags per pixel, then applies the 768 attribute bytes per 8x8 cell to turn each flag into one of
 * 16 palette indices, and finally looks each index up in a colour table. rgb is reallocated on
 * each load and filled only when the size matches.
 */
using System;
using System.Windows;

public class Spectrum
{
    public const int bmhd_w      = 256;
    public const int bmhd_h      = 192;
    public const int bmhd_d      = 1;
    public const string bmhd_type = "ZX Spectrum SCR";
    public const string bmhd_comp_txt = "Uncompressed";
    /// <summary>
    /// Output pixels, four bytes each, 256 per row; reallocated by each load of an existing file.
    /// </summary>
    public byte[] rgb;
    
    private void cydraw (byte[] ina)
    {
        // Holds one palette index (0-15) per pixel of the 256x192 screen, filled row by row.
        int[] tmpbuf = new int[bmhd_w * bmhd_h];
        
        // p walks the bitmap bytes in file order; a is the matching pixel in tmpbuf.
        int p = 0;
        int a = 0;
        
        // The bitmap is three blocks of 64 rows. Within a block the file gives pixel row c of all
        // eight character rows b, then row c + 1, so byte 32 starts pixel row 8 and byte 256
        // starts pixel row 1.
        foreach (int third in new int[]{0, 64, 128})
        {
            for (int c = 0; c<8; c++)
            {
                a = (c + third) * bmhd_w;
                for (int b = 0; b<8; b++)
                {
                    for(int d = 0; d<32; d++)
                    {
                        for (int e = 0; e < 8; e++)
                        {
                            // Bit 7 is the leftmost pixel; set bits mark ink with 1, clear bits
                            // stay 0 for paper.
                            byte q = (byte)(0x80 >> e);
                            if ((ina[p] & q) == q) {tmpbuf[a] = 1;}
                            a ++;
                            
                        }
                        p ++;
                    }
                    // After 32 bytes a is one row further on; seven more rows reach the same pixel
                    // row of the next character row.
                    a += bmhd_w * 7;
                }
            }
        }
        
        // The attribute bytes follow the bitmap, one per 8x8 cell, row by row.
        int j = 6144;
        
        byte[] palette = {0x00,0x00,0x00,0x00,0x00,0x00,
                          0xD7,0x00,0xD7,0x00,0x00,0x00,
                          0xD7,0x00,0xD7,0x00,0x00,0xD7,
                          0x00,0x00,0x00,0xD7,0xD7,0x00,
                          0xD7,0xD7,0x00,0x00,0xD7,0xD7,
                          0xD7,0x00,0x00,0x00,0x00,0x00,
                          0x00,0x00,0xFF,0x00,0xFF,0x00,
                          0x00,0x00,0xFF,0x00,0xFF,0x00,
                          0x00,0xFF,0x00,0x00,0x00,0xFF,
                          0xFF,0x00,0xFF,0xFF,0x00,0x00,
                          0xFF,0xFF,0xFF,0x00};
        
        // attributes
        for (int c = 0; c < 24; c++)
        {
            for (int d = 0; d < 32; d++)
            {
                // Bits 0-2 are ink, 3-5 paper, bit 6 adds 8 for bright; bit 7 is not read. E.g.
                // 0x47 gives ink 7, paper 0 and bright, so indices 15 and 8.
                int i = ina[j]     & 7;
                int p2 = (ina[j] >> 3) & 7;
                int b = (ina[j] >> 6) & 1;
                // Top-left pixel of the cell in character row c, column d.
                int m = c * bmhd_w * 8 + d * 8;
                int z = m;
                for (int q = 0; q < 8; q++)
                {
                    m = z + bmhd_w*q;
                    for (int k = 0; k < 8; k++)
                    {
                        if (tmpbuf [m] == 1)
                        {
                            if (b == 0) {tmpbuf[m] = i;}
                            else {tmpbuf [m] = i + 8;}
                        }
                        else
                        {
                            if (b == 0) {tmpbuf[m] = p2;}
                            else {tmpbuf [m] = p2 + 8;}
                        }
                        m++;
                        
                    } // k
                } // q
                j ++;
                
            } // d
        } // c
        
        p = 0;
        a = 0;
        for(int y = 0; y < bmhd_h; y++)
        {
            for(int x = 0; x < bmhd_w; x++)
            {
                // Each palette entry is four bytes, read back to front as B, G, R.
                int q1 = tmpbuf [a] * 4;
                                
                rgb[p] = palette[q1 + 2];
                rgb[p + 1] = palette[q1 + 1];
                rgb[p + 2] = palette[q1];
                // The fourth byte of each pixel is 0.
                rgb[p + 3] = 0x00;
                p = p + 4;
                a++;
            }
        }
    }
    
    public bool load (string fn)
    {
        bool ret = false;
        
        if (System.IO.File.Exists (fn))
        {
            try
            {
                // Allocated before the size check, so a rejected file leaves rgb all zeros.
                rgb = new byte[bmhd_w*bmhd_h*4];
                byte[] frame = System.IO.File.ReadAllBytes( fn );
                // Only 6144 bitmap bytes plus 768 attribute bytes exactly are drawn; any other
                // length returns false.
                if (frame.Length == 6912)
                {
                    cydraw (frame);
                    ret = true;
                }
                else
                {
                    ret = false;
                }
                
             }
             catch (Exception e)
             {
                // Any read or decode error returns false.
                Console.WriteLine("Problem loading the file!");
                Console.WriteLine(e);
                ret = false;
             }
        }
        else
        {
            // A missing file returns false and leaves rgb as it was.
            Console.WriteLine("Spectrum : File [{0}] not found!", fn);
        }
        
        return ret;
    }
}
