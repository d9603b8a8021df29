/*
 * Plays an IFF ANIM file frame by frame into the window passed to init. init checks the ANIM form
 * type and reads chunks up to the first BMHD to learn width, height and depth. run then reopens
 * the file, fills the palette from CMAP and CAMG, decodes a BODY into two page buffers and each
 * method-5 DLTA into the buffers in turn. After every frame cydraw turns the current planar page
 * into BGRA bytes in rgb, which are written to frame.bm on its dispatcher before the thread sleeps
 * for the frame rate. init must come first, since it stores the file name and window that run
 * uses.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

// 
// See the following references:
// 
// https://www.fileformat.info/format/iff/egff.htm
// https://www.fileformat.info/format/iff/spec/c789374918f8367a/index.htm

namespace Melrefen_Viewer_2
{    
    public class Anim
    {
        /// <summary>
        /// Width and height in pixels and number of bitplanes, taken from BMHD bytes 0-1, 2-3 and
        /// 8; init sets them, and run sets them again for each BMHD it meets.
        /// </summary>
        public int bmhd_w;
        public int bmhd_h;
        public int bmhd_d;
        public const string bmhd_type = "Amiga ILBM Animation";
        /// <summary>
        /// Output pixels, four bytes each in B, G, R, 0 order, row after row; allocated per BMHD in
        /// run, filled by cydraw and handed to WritePixels.
        /// </summary>
        byte[] rgb;
        /// <summary>
        /// Frames per second; stays 4 until an ANHD chunk sets it, and sets the sleep of 1000 / fps
        /// milliseconds after each frame.
        /// </summary>
        int bmhd_fps = 4;
        /// <summary>
        /// Set by a CAMG chunk with bit 0x800 and cleared at the start of run; makes cydraw treat
        /// 6- and 8-plane pixels as hold-and-modify codes.
        /// </summary>
        bool HAM;
        /// <summary>
        /// Only ever changed to "Uncompressed", when a BMHD gives compression 0, so once changed it
        /// stays so for this instance.
        /// </summary>
        public string bmhd_comp_txt = "Compressed";
        /// <summary>
        /// File name stored by init and reopened by run.
        /// </summary>
        string fn;
        /// <summary>
        /// Window stored by init; run uses its bitmap, image, dispatcher and playback flags, so
        /// init must be called before run.
        /// </summary>
        MainWindow frame;
        
        /// <summary>
        /// Converts one planar page into rgb. Each image row holds the planes one after another,
        /// needed(width) bytes each; for every byte column the matching byte of each plane gives
        /// one bit per pixel, and the bit from plane i becomes bit i of that pixel's palette index.
        /// </summary>
        private void cydraw (byte[] from, int width, int height, int planes)
        {
            // Start of the current image row in from; moves on by needed_bytes * planes per row.
            int p = 0;
            int b, c, d, e, g ,h, r, red, green, blue;
            int red_, green_, blue_;
            red = green = blue = 0;
            // Palette index of each of the eight pixels in one byte column; for 24-plane images
            // obuf holds red and obuf_hi and obuf_ex hold green and blue.
            var obuf = new int[8];
            var obuf_hi = new int[8];
            var obuf_ex = new int[8];
            int needed_bytes = needed(width);
            byte_width(width);
            
            for(int k = 0; k < height; k++)
            {
                b = p;
                // The held colour for hold-and-modify is reset at each row, so a modify code at
                // the start of a row builds on black.
                red_ = green_ = blue_ = 0;
                int cel = 0;
                
                for (int j = 0; j < needed_bytes; j++)
                {
                    // Cleared because the plane loops add into these sums.
                    Array.Clear (obuf);
                    Array.Clear (obuf_hi);
                    Array.Clear (obuf_ex);
                    c = b;
                    // Fewer than 24 planes give palette indices; 24 or more read exactly the first
                    // 24 planes as eight bits each of red, green and blue.
                    if (planes < 24)
                    {
                        for (int i = 0; i < planes; i++)
                        {
                            red = from [c] & 1;
                            green = (from [c] & 2) >> 1;
                            blue = (from [c] & 4) >> 2;
                            r = (from [c] & 8) >> 3;
                            h = (from [c] & 16) >> 4;
                            g = (from [c] & 32) >> 5;
                            e = (from [c] & 64) >> 6;
                            d = (from [c] & 128) >> 7;
                            // Bit 7 of the plane byte is the leftmost pixel, so d feeds obuf[0].
                            // E.g. two planes whose bytes are both 0x80 give obuf[0] = 1 + 2 = 3,
                            // and the other seven stay 0.
                            obuf [0] = obuf [0] + (d << i);
                            obuf [1] = obuf [1] + (e << i);
                            obuf [2] = obuf [2] + (g << i);
                            obuf [3] = obuf [3] + (h << i);
                            obuf [4] = obuf [4] + (r << i);
                            obuf [5] = obuf [5] + (blue << i);
                            obuf [6] = obuf [6] + (green << i);
                            obuf [7] = obuf [7] + (red << i);
                            // The same byte column of the next plane lies needed_bytes further on.
                            c = c + needed_bytes;
                        }
                    }
                    else // 24 bit
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            red = from [c] & 1;
                            green = (from [c] & 2) >> 1;
                            blue = (from [c] & 4) >> 2;
                            r = (from [c] & 8) >> 3;
                            h = (from [c] & 16) >> 4;
                            g = (from [c] & 32) >> 5;
                            e = (from [c] & 64) >> 6;        
                            d = (from [c] & 128) >> 7;
                            obuf [0] = obuf [0] + (d << i);
                            obuf [1] = obuf [1] + (e << i);
                            obuf [2] = obuf [2] + (g << i);
                            obuf [3] = obuf [3] + (h << i);
                            obuf [4] = obuf [4] + (r << i);
                            obuf [5] = obuf [5] + (blue << i);
                            obuf [6] = obuf [6] + (green << i);
                            obuf [7] = obuf [7] + (red << i);
                            c = c + needed_bytes;
                        }
                        // Planes 8-15 build the green byte, shifted down to bits 0-7.
                        for (int i = 8; i < 16; i++)
                        {
                            red = from [c] & 1;
                            green = (from [c] & 2) >> 1;
                            blue = (from [c] & 4) >> 2;
                            r = (from [c] & 8) >> 3;
                            h = (from [c] & 16) >> 4;
                            g = (from [c] & 32) >> 5;
                            e = (from [c] & 64) >> 6;        
                            d = (from [c] & 128) >> 7;
                            obuf_hi [0] = obuf_hi [0] + (d << (i-8));
                            obuf_hi [1] = obuf_hi [1] + (e << (i-8));
                            obuf_hi [2] = obuf_hi [2] + (g << (i-8));
                            obuf_hi [3] = obuf_hi [3] + (h << (i-8));
                            obuf_hi [4] = obuf_hi [4] + (r << (i-8));
                            obuf_hi [5] = obuf_hi [5] + (blue << (i-8));
                            obuf_hi [6] = obuf_hi [6] + (green << (i-8));                        
                            obuf_hi [7] = obuf_hi [7] + (red << (i-8));
                            c = c + needed_bytes;
                        }
                        
                        // Planes 16-23 build the blue byte the same way.
                        for (int i = 16; i < 24; i++)
                        {
                            red = from [c] & 1;
                            green = (from [c] & 2) >> 1;
                            blue = (from [c] & 4) >> 2;
                            r = (from [c] & 8) >> 3;
                            h = (from [c] & 16) >> 4;
                            g = (from [c] & 32) >> 5;
                            e = (from [c] & 64) >> 6;        
                            d = (from [c] & 128) >> 7;
                            obuf_ex [0] = obuf_ex [0] + (d << (i-16));
                            obuf_ex [1] = obuf_ex [1] + (e << (i-16));
                            obuf_ex [2] = obuf_ex [2] + (g << (i-16));
                            obuf_ex [3] = obuf_ex [3] + (h << (i-16));
                            obuf_ex [4] = obuf_ex [4] + (r << (i-16));
                            obuf_ex [5] = obuf_ex [5] + (blue << (i-16));
                            obuf_ex [6] = obuf_ex [6] + (green << (i-16));                        
                            obuf_ex [7] = obuf_ex [7] + (red << (i-16));
                            c = c + needed_bytes;
                        }
                        
                    }
                    
                    for (int i = 0; i < 8; i++)
                    {
                        if (planes < 24)
                        {
                            // Indices past the 256-entry palette give black, the default Pixel.
                            Pixel colour = obuf [i] < my_rgb.Length ? my_rgb [obuf [i]] : default;
                            red = colour.r;
                            green = colour.g;
                            blue = colour.b;
                            
                            if (HAM)
                            {
                                switch(planes)
                                {
                                    // Bits 4-5 choose the action: 00 keeps the palette colour, 01
                                    // sets blue, 10 red, 11 green, each from the low four bits
                                    // times 16, keeping the other two components from the previous
                                    // pixel. E.g. index 42: 42 & 48 = 32, so red = 10 << 4 = 160.
                                    case 6:
                                    if ((obuf [i] & 48) == 32)
                                    {
                                        red = (obuf [i] & 15) << 4;
                                        green = green_;
                                        blue = blue_;
                                    }
                                    if ((obuf [i] & 48) == 48)
                                    {
                                        red = red_;
                                        green = (obuf [i] & 15) << 4;
                                        blue = blue_;
                                    }
                                    if ((obuf [i] & 48) == 16)
                                    {
                                        red = red_;
                                        green = green_;
                                        blue = (obuf [i] & 15) << 4;
                                    }
                                    break;
                                    
                                    // Same scheme with bits 6-7 choosing and six data bits shifted
                                    // left 2; e.g. 0xC5 & 192 = 192, so green = 5 << 2 = 20.
                                    case 8:
                                    if ((obuf [i] & 192) == 128)
                                    {
                                        red = (obuf [i] & 63) << 2;
                                        green = green_;
                                        blue = blue_;
                                    }
                                    if ((obuf [i] & 192) == 192)
                                    {
                                        red = red_;
                                        green = (obuf [i] & 63) << 2;
                                        blue = blue_;
                                    }
                                    if ((obuf [i] & 192) == 64)
                                    {
                                        red = red_;
                                        green = green_;
                                        blue = (obuf [i] & 63) << 2;
                                    }
                                    break;
                                }
                                
                                // Every pixel's final colour, palette pixels included, becomes the
                                // held colour for the next pixel.
                                red_ = red;
                                green_ = green;
                                blue_ = blue;
                            }
                        }
                        else
                        {
                            red = obuf [i];
                            green = obuf_hi [i];
                            blue = obuf_ex [i];
                        }
                        
                        // Byte offset of pixel cel in row k; e.g. width 320, row 2, pixel 5 gives
                        // (640 + 5) * 4 = 2580.
                        int image_write = (k * width + cel) * 4;
                        rgb [image_write] = (byte)blue;
                        rgb [image_write+1] = (byte)green;
                        rgb [image_write+2] = (byte)red;
                        rgb [image_write+3] = (byte)0x00;
                        
                        cel++;
                        // Padding bits in the last byte column past the image width are not drawn;
                        // the check after b++ ends the row as well.
                        if (cel == width) {break;}
                        
                    }
                    
                    b++;
                    if (cel == width) {break;}
                }
                // E.g. width 320 and 5 planes: 40 * 5 = 200 bytes per image row.
                p = p + (needed_bytes * planes);
            }
        }
        
        /// <summary>
        /// Rounds w * 3 up to a multiple of 4, with 4 as the smallest result: w = 5 gives 15, so
        /// 16; w = 0 still gives 4 because the loop body runs once.
        /// </summary>
        private int byte_width (int w)
        {
            int test_w = w * 3;
            int counter = 0;
            
            do
            {
                counter = counter + 4;
            }
            while(counter < test_w);
            
            return counter;
        }
        
        /// <summary>
        /// Bytes in one plane row: w / 8 rounded up, then up to an even count. E.g. w = 100 gives
        /// 13, then 14; w = 320 gives 40; w of 0 or less gives 0.
        /// </summary>
        private int needed (int w)
        {
            int bytes_needed = 0;
            while (w > 0)
            {
                w = w - 8;
                bytes_needed = bytes_needed + 1;
            }
            
            if ((bytes_needed & 1) == 1) {bytes_needed = bytes_needed + 1;}
            
            return bytes_needed;
        }
        
        /// <summary>
        /// Refuses a negative size or one past the end of the stream with EndOfStreamException
        /// before allocating. Chunks are padded to an even length, so the pad byte after an odd
        /// chunk is skipped.
        /// </summary>
        private static byte[] read_chunk (Stream s, int size)
        {
            if (size < 0 || size > s.Length - s.Position)
            {
                throw new EndOfStreamException ();
            }
            byte[] data = new byte[size];
            s.ReadExactly (data);
            if ((size & 1) == 1)
            {
                // The pad byte's value is dropped; at end of stream ReadByte returns -1 rather
                // than throwing.
                s.ReadByte ();
            }
            return data;
        }
        
        /// <summary>
        /// Returns true once a BMHD is read, false if the file is missing or its bytes 8-11 are not
        /// ANIM. Only the size fields and bmhd_comp_txt change; palette and pixels are left for
        /// run.
        /// </summary>
        public bool init (string filename, MainWindow parent)
        {
            fn = filename;
            frame = parent;
            bool ret = false;
            
            if (File.Exists (fn))
            {
                using (Stream s = File.OpenRead (fn))
                {
                    byte[] buffer = new byte[12];
                    s.ReadExactly (buffer);
                    string identifier = string.Concat ((char)buffer [8], (char)buffer [9], (char)buffer [10], (char)buffer [11]);
                    if (identifier == "ANIM")
                    {
                        Console.WriteLine ("Amiga IFF Animation");
                    }
                    else
                    {
                        Console.WriteLine ("Not IFF Animation! ID {0}", identifier);
                        return false;
                    }
                    
                    byte[] chunk = new byte[8];
                    byte[] bitmap_header = new byte[20];
                    int body_size = 0;
                    int mask_len = 0;
                    int byte_compression = 0;
                    bool frame_success = false;
                    bool frame_found = false;
                    
                    // read all the data chunks
                    do
                    {
                        // A file that ends before any BMHD makes ReadExactly throw
                        // EndOfStreamException, which init does not catch.
                        s.ReadExactly (chunk);
                        
                        string tag = string.Concat (((char)chunk [0]), ((char)chunk [1]), ((char)chunk [2]), ((char)chunk [3]));
                        // The four size bytes are passed to Utils.swp highest offset first.
                        int chunk_size = Utils.swp (chunk [7], chunk [6], chunk [5], chunk [4]);
                        
                        switch (tag)
                        {
                            // Reading only the 4-byte form type, not the form's body, makes the
                            // next read the first chunk inside it.
                            case "FORM":
                                Console.WriteLine ("- Init --------------");
                                Console.WriteLine ("Loading Frame");
                                Console.WriteLine ("-> ID  : {0}", tag);
                                Console.WriteLine ("-> Size  : {0}", chunk_size);
                                byte [] type = new byte[4];
                                s.ReadExactly (type);
                                break;
                            
                            case "BMHD":
                                s.ReadExactly (bitmap_header);
                                bmhd_w = Utils.byte_swap (bitmap_header [1], bitmap_header [0]);
                                bmhd_h = Utils.byte_swap (bitmap_header [3], bitmap_header [2]);
                                bmhd_d = bitmap_header [8];
                                byte_compression = bitmap_header [10];
                                // Only logged here; run recomputes it to size its buffers. E.g.
                                // 320 x 200 x 5 planes: 40 * 200 * 5 = 40000 bytes.
                                body_size = needed (bmhd_w) * bmhd_h * bmhd_d;
                                Console.WriteLine ("Loading Bitmap Header");
                                Console.WriteLine ("-> Size  : {0}", chunk_size);
                                Console.WriteLine ("-> Dimensions  : {0} x {1} x {2}", bmhd_w, bmhd_h, bmhd_d);
                                Console.WriteLine ("-> Compression  : {0}", byte_compression);
                                if (byte_compression == 0) {bmhd_comp_txt = "Uncompressed";}
                                Console.WriteLine ("-> Mask  : {0}", mask_len);
                                Console.WriteLine ("-> Pic Bytes  : {0}", body_size);
                                frame_success = true;
                                frame_found = true;
                                break;
                                
                            default:
                                Console.WriteLine ("Skipping Chunk! {0}", tag);
                                // Other chunks are read and dropped so the stream stays on chunk
                                // boundaries.
                                read_chunk (s, chunk_size);
                                break;
                        }
                        
                    } while (frame_found == false);
                    
                    return frame_success;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Decodes and shows frames until the nested forms reach the outer FORM size or
        /// stop_playback is set, then resets the play button. It sleeps between frames, so the
        /// calling thread is held for the whole playback; an IOException, including a short file,
        /// ends it early.
        /// </summary>
        public void run()
        {
            Int32Rect bitmap_rect = default;
            // Only HAM is cleared here; my_rgb keeps what an earlier run left until a CMAP
            // overwrites it.
            HAM = false;
            
            if (File.Exists (fn))
            {
                try
                {
                using (Stream s = File.OpenRead (fn))
                {
                    byte[] buffer = new byte[12];
                    // Skips the 12-byte FORM header that init checked; bytes 4-7 give the outer
                    // size.
                    s.ReadExactly (buffer);
                    
                    // Empty until a BMHD arrives, so a DLTA before it fails decode_delta's size
                    // check and does not end the frame.
                    byte[] page1 = new byte[0];
                    byte[] page2 = new byte[0];
                    bool extra_half_bright = false;
                    byte[] chunk = new byte[8];
                    byte[] bitmap_header = new byte[20];
                    int main_chunk_size = Utils.swp (buffer[7], buffer[6], buffer[5], buffer[4]);
                    // Running total compared with main_chunk_size: starts at 4 for the form type
                    // and grows by each nested FORM's size plus its 8-byte header. E.g. outer size
                    // 1004 with two nested forms of 492: 4 + 500 + 500 = 1004, so playback ends
                    // after the second form's frame.
                    int segment_position = 4;
                    int mask_len = 0;
                    int byte_compression = 0;
                    int body_size = 0;
                    int frames = -1;
                    // 0 means page1 is decoded and shown next, 1 means page2.
                    int page = 0;
                    
                    do
                    {
                        frames++;
                        // Chunks are read until one yields a frame: a BODY, or a DLTA that
                        // decode_delta accepts.
                        bool frame_ready = false;
                        
                        do
                        {
                            s.ReadExactly (chunk);
                            
                            byte[] chunk_data;
                            string tag = string.Concat ((char)chunk [0], (char)chunk [1], (char)chunk [2], (char)chunk [3]);
                            int chunk_size = Utils.swp (chunk [7], chunk [6], chunk [5], chunk [4]);
                            
                            switch (tag)
                            {
                                case "FORM":
                                    byte [] type = new byte[4];
                                    s.ReadExactly (type);
                                    segment_position = segment_position + chunk_size + 8;
                                    break;
                                
                                case "ANHD":
                                    byte [] anim_hdr = new byte[40];
                                    // Exactly 40 bytes are taken as the animation header.
                                    s.ReadExactly (anim_hdr);
                                    int time_between_frames;
                                    // Bytes 14-17 of the animation header hold the time between
                                    // frames in 1/60 s, so 60 divided by it gives the rate; a time
                                    // of 0 is taken as 1.
                                    time_between_frames = Utils.swp (anim_hdr[17], anim_hdr[16], anim_hdr[15], anim_hdr[14]);
                                    bmhd_fps = 60 / Math.Max (time_between_frames, 1);
                                    break;
                                    
                                case "DLTA":
                                    chunk_data = read_chunk (s, chunk_size);
                                    // page picks the buffer to update; it flips after every frame
                                    // shown.
                                    if (page == 0)
                                    {
                                        // Both buffers start as the same BODY and each delta goes
                                        // into the page shown two frames back, turning frame n-2
                                        // into frame n: BODY into page1 shown, DLTA into page2
                                        // (still the BODY) shown, next DLTA into page1, and so on.
                                        if (decode_delta (chunk_data, 5, page1))
                                        {
                                            frame_ready = true;
                                        }
                                    }
                                    else
                                    {
                                        if (decode_delta (chunk_data, 5, page2))
                                        {
                                            frame_ready = true;
                                        }
                                    }
                                    break;
                                    
                                case "BMHD":
                                    s.ReadExactly (bitmap_header);
                                    bmhd_w = Utils.byte_swap (bitmap_header [1], bitmap_header [0]);
                                    bmhd_h = Utils.byte_swap (bitmap_header [3], bitmap_header [2]);
                                    bmhd_d = bitmap_header [8];
                                    byte_compression = bitmap_header [10];
                                    // A BMHD inside run reallocates rgb and both page buffers,
                                    // dropping their old contents.
                                    rgb = new byte[bmhd_w * bmhd_h * 4];
                                    bitmap_rect = new Int32Rect (0, 0, bmhd_w, bmhd_h);
                                    body_size = needed (bmhd_w) * bmhd_h * bmhd_d;
                                    Console.WriteLine ("Loading Bitmap Header");
                                    Console.WriteLine ("--> Size  : {0}", chunk_size);
                                    Console.WriteLine ("--> Dimensions  : {0} x {1} x {2}", bmhd_w, bmhd_h, bmhd_d);
                                    Console.WriteLine ("--> Compression  : {0}", byte_compression);
                                    if (byte_compression == 0) {bmhd_comp_txt = "Uncompressed";}
                                    Console.WriteLine ("--> Mask  : {0}", mask_len);
                                    Console.WriteLine ("--> Pic Bytes  : {0}", body_size);
                                    page1 = new byte[body_size];
                                    page2 = new byte[body_size];
                                    break;
                                    
                                case "BODY":
                                    Console.WriteLine ("Loading BODY");
                                    Console.WriteLine ("--> Size  : {0}", chunk_size);
                                    byte [] bdata = read_chunk (s, chunk_size);
                                    // When decoding works both pages hold the full picture, the
                                    // base for the alternating deltas.
                                    if (decode_body (bdata, page1, byte_compression))
                                    {
                                        Array.Copy (page1, page2, page1.Length);
                                    }
                                    // The frame counts as ready even for an unknown compression
                                    // method, leaving page1 as it was.
                                    frame_ready = true;
                                    break;
                                    
                                case "CAMG":
                                    Console.WriteLine ("Loading CAMG");
                                    Console.WriteLine ("--> Size  : {0}", chunk_size);
                                    byte[] cdata = new byte [4];
                                    s.ReadExactly(cdata);
                                    // The four CAMG bytes are passed to Utils.swp highest offset
                                    // first and tested as mode flags.
                                    int camg = Utils.swp (cdata[3], cdata[2], cdata[1], cdata[0]);
                                    if ((camg & 0x80) == 0x80)
                                    {
                                        Console.WriteLine ("--> Extra Half Bright");
                                        extra_half_bright = true;
                                        // A colour map read before this chunk gets its half-bright
                                        // colours here.
                                        for (int i = 0; i < 32; i++)
                                        {
                                            my_rgb[32+i].r = my_rgb[i].r >> 1;
                                            my_rgb[32+i].g = my_rgb[i].g >> 1;
                                            my_rgb[32+i].b = my_rgb[i].b >> 1;
                                        }
                                    }
                                    if ((camg & 0x800) == 0x800)
                                    {
                                        Console.WriteLine("--> Hold And Modify (HAM)");
                                        HAM = true;
                                    }
                                    break;
                                
                                case "CMAP":
                                    Console.WriteLine ("Loading Colour Map");
                                    Console.WriteLine ("--> Size  : {0}", chunk_size);
                                    // Three bytes per colour; e.g. 96 bytes give 32 colours, and a
                                    // leftover of 1 or 2 bytes is ignored.
                                    int cmap_colours = chunk_size / 3;
                                    Console.WriteLine ("--> Colours  : {0}", cmap_colours);
                                    byte[] cmap = read_chunk (s, chunk_size);
                                    int cdata_pos = 0;
                                    
                                    // Colours past entry 255 are not stored.
                                    for (int i = 0; i < cmap_colours && i < my_rgb.Length; i++)
                                    {
                                        my_rgb[i].r = cmap [cdata_pos];
                                        my_rgb[i].g = cmap [cdata_pos+1];
                                        my_rgb[i].b = cmap [cdata_pos+2];
                                        cdata_pos = cdata_pos + 3;
                                    }
                                    
                                    // Half-bright adds entries 32-63 as the first colours at half
                                    // intensity, e.g. 0xF0 becomes 0x78. A CAMG after this chunk
                                    // adds them itself.
                                    if (extra_half_bright)
                                    {
                                        cdata_pos = 0;
                                        for (int i = 0; i < cmap_colours && 32 + i < my_rgb.Length; i ++)
                                        {
                                            my_rgb[32+i].r = cmap [cdata_pos] >> 1;
                                            my_rgb[32+i].g = cmap [cdata_pos+1] >> 1;
                                            my_rgb[32+i].b = cmap [cdata_pos+2] >> 1;
                                            cdata_pos = cdata_pos + 3;
                                        }
                                    }
                                    break;
                                    
                                default:
                                    Console.WriteLine ("Unknown Chunk! {0}", tag);
                                    chunk_data = read_chunk (s, chunk_size);
                                    break;
                            }
                            
                        } while (frame_ready == false);
                        
                        // Draws the page decoded in this pass.
                        if (page == 0)
                        {
                            cydraw (page1, bmhd_w, bmhd_h, bmhd_d);
                        }
                        else
                        {
                            cydraw (page2, bmhd_w, bmhd_h, bmhd_d);
                        }
                        
                        // Flips so the next delta goes into the other buffer.
                        page = 1 - page;
                        // Invoke runs the bitmap update on the window's dispatcher and waits for
                        // it, so rgb is not refilled while being copied.
                        frame.Dispatcher.Invoke (() =>
                        {
                            frame.bm.Lock ();
                            // Stride is width * 4 bytes, matching rgb's row length.
                            frame.bm.WritePixels (bitmap_rect, rgb, bmhd_w*4, 0);
                            frame.bm.Unlock ();
                            frame.bimage.Source = frame.bm;
                        });
                        
                        do
                        {
                            // E.g. fps 30 sleeps 33 ms, fps 8 sleeps 125 ms. While pause_playback
                            // stays set this repeats, checking stop_playback after each sleep.
                            Thread.Sleep (1000 / Math.Max (bmhd_fps, 1));
                            if (frame.stop_playback)
                            {
                                Console.WriteLine ("Stopping IFF ANIM Playback...");
                                break;
                            }
                        }
                        while (frame.pause_playback);
                        
                        // Stops once the nested forms counted reach the outer FORM size, even if
                        // stop_playback is unset.
                        if (segment_position >= main_chunk_size) {break;}
                    
                    } while (frame.stop_playback == false);
                }
                }
                catch (IOException e)
                {
                    // A file shorter than its chunks say ends playback here.
                    Console.WriteLine ("ANIM : Problem loading the file!");
                    Console.WriteLine (e);
                }
            }
            // Reached on every path, including a missing file or a caught IOException.
            frame.set_play_button();
            Console.WriteLine ("Finished IFF ANIM Playback!");
        }
        
        /// <summary>
        /// Applies one method-5 vertical delta to outframe, an interleaved planar page. Returns
        /// false without change if outframe is smaller than one full frame; for any other method it
        /// returns false after writing outframe back unchanged.
        /// </summary>
        private bool decode_delta (byte[] data, int method, byte[] outframe)
        {
            bool ret = false;
            int width_bytes = needed (bmhd_w);
            int bytes_per_plane = width_bytes * bmhd_h;
            int byte_count = bytes_per_plane * bmhd_d;
            
            if (outframe.Length < byte_count) {return false;}
            byte [] delta = new byte [byte_count];
            
            int k = 0;
            
            // Regroups the page so each plane is contiguous: plane z, row y, byte x moves from z *
            // width_bytes + y * width_bytes * depth + x to z * bytes_per_plane + y * width_bytes +
            // x, letting a column be walked down in steps of width_bytes.
            for (int z = 0; z < bmhd_d; z ++)
            {
                for (int y = 0; y < bmhd_h; y ++)
                {
                    for (int x = 0; x < width_bytes; x ++)
                    {
                        delta [k] = outframe [z * width_bytes + y * width_bytes * bmhd_d + x];
                        k ++;
                    }
                }
            }
            // loop through planes
            
            if (method == 5)
            {
                int p = 0;
                var pointers = new int [16];
                
                // read the plane pointers
                for (int i = 0; i < pointers.Length && p + 3 < data.Length; i ++)
                {
                    // The delta starts with a table of 4-byte offsets into data, one per plane;
                    // only the first bmhd_d are used below, and a short delta leaves the rest at
                    // 0.
                    pointers [i] = pointers [i] + Utils.swp (data [p + 3], data [p + 2], data [p + 1], data [p]);
                    p = p + 4;
                }
                
                // scan through planes
                for (int j = 0; j < bmhd_d && j < pointers.Length; j ++)
                {
                    p = pointers [j];
                    int c = 0;
                    // An unchanged plane (pointer 0) is passed over; an out-of-range pointer
                    // stops, leaving the planes after it unchanged.
                    if (p == 0) {continue;}
                    if (p < 0 || p >= data.Length) {break;}
                    
                    // read the delta per column
                    do
                    {
                        // A delta that ends early leaves the remaining columns of this plane
                        // unchanged.
                        if (p >= data.Length) {break;}
                        // Op count for this byte column; 0 leaves the column as it was.
                        int v = data [p];
                        p ++;
                        
                        // Row 0 of column c in plane j; each op moves k down by whole rows.
                        k = (j * bytes_per_plane) + c;
                        
                        if (v != 0)
                        {
                            for (int i = 0; i < v && p < data.Length; i ++)
                            {
                                // Same op: 00, count, value writes value into count rows going
                                // down; e.g. 00 05 FF sets five rows to 0xFF.
                                if (data [p] == 0)
                                {
                                    if (p + 2 >= data.Length) {p = data.Length; break;}
                                    int n = data [p+1];
                                    for (int l = 0; l < n && k < delta.Length; l ++)
                                    {
                                        delta [k] = data [p+2];
                                        k = k + width_bytes;
                                    }
                                    p = p + 3;
                                }
                                else if ((data [p] & 0x80) == 0x80)
                                {
                                    // Unique op: high bit set, low seven bits give a count of
                                    // bytes copied down the column; e.g. 82 AA BB writes AA and BB
                                    // into the next two rows.
                                    int n = data[p] & 0x7f;
                                    p ++;
                                    for (int l = 0; l < n && p < data.Length; l ++)
                                    {
                                        if (k < delta.Length) {delta [k] = data [p];}
                                        p ++;
                                        k = k + width_bytes;
                                    }
                                }
                                else
                                {
                                    // Skip op: 1-127 rows left unchanged; e.g. a column of 02 03
                                    // 82 AA BB skips three rows, then writes rows 3 and 4.
                                    int n = data [p];
                                    p ++;
                                    k = k + (width_bytes * n);
                                }
                            }
                        }
                        c ++;
                    }
                    while (c != width_bytes);
                }
                // Reports success once all planes are walked, even if a pointer or op ended early.
                ret = true;
            }
            
            // Writes delta back into the interleaved layout, the inverse of the first regrouping.
            k = 0;
            int zz = 0;
            for (int z = 0; z < bmhd_d; z ++)
            {
                zz = z * width_bytes;
                for (int y = 0; y < bmhd_h; y ++)
                {
                    for (int x = 0; x < width_bytes; x ++)
                    {
                        outframe [zz + y * width_bytes * bmhd_d + x] = delta [k];
                        k ++;
                    }
                }
            }
            
            return ret;
        }
        
        /// <summary>
        /// Unpacks BODY bytes from its first argument into the page in its second; method is the
        /// BMHD compression byte. Returns true for 0 and 1, false otherwise with the page
        /// untouched. Output beyond the page length is dropped.
        /// </summary>
        private bool decode_body (byte[] frame, byte[] iff_data, int method)
        {
            bool ret = false;
            int data_length = frame.Length;
            
            switch (method)
            {
                case 0: // IFF BODY decoding of none
                Console.WriteLine ("Not compressed!");
                // Copies as many bytes as both arrays hold.
                Array.Copy (frame, iff_data, Math.Min (frame.Length, iff_data.Length));
                ret = true;
                break;
                
                // ByteRun1: a control byte n from 0 to 127 copies the next n + 1 bytes, 129 to 255
                // repeats the next byte 257 - n times, 128 does nothing.
                case 1: // RLE decoding
                Console.WriteLine ("Decompressing!");
                int p = 0;
                int cc = 0;
                
                do
                {
                    int val = frame [p];
                    p ++;
                    // A control byte that is the last input byte ends decoding.
                    if (p < data_length)
                    {
                        if (val <= 127)
                        {
                            // E.g. control byte 2 copies the next three bytes.
                            for (int i = 0; i < val+1 && p < data_length && cc < iff_data.Length; i++)
                            {
                                iff_data [cc] = frame [p];
                                p ++;
                                cc ++;
                            }
                        }
                        // 128 is a no-op code.
                        if (val == 128)
                        {
                            Console.WriteLine ("No-op byte found! {0} / {1}", p, data_length);
                            continue;
                        }
                        
                        if (val > 128)
                        {
                            byte cmp_val = frame [p];
                            p ++;
                            // 255 - val + 2 equals 257 - val: e.g. 0xFE repeats the byte 3 times,
                            // 0x81 128 times.
                            for (int i = 0; i < 255 - val + 2 && cc < iff_data.Length; i ++)
                            {
                                iff_data [cc] = cmp_val;
                                cc ++;
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine ("Exit due to size {0} / {1}", p, data_length);
                        break;
                    }

                }
                while (p < data_length);
                
                Console.WriteLine ("Uncompressed bytes {0} should be near ", cc);
                ret = true;
                break;
                
                default:
                Console.WriteLine ("Unknown compression method so aborting!");
                break;
            }
            
            return ret;
        }
        /// <summary>
        /// One palette colour with components from 0 to 255.
        /// </summary>
        private struct Pixel
        {
            public int r;
            public int g;
            public int b;
        }
        /// <summary>
        /// 256-entry palette shared by every frame of run; CMAP fills it, half-bright fills entries
        /// 32-63 and cydraw reads it. Entries never set stay black.
        /// </summary>
        private Pixel[] my_rgb = new Pixel[256];

    } // class Anim
}
