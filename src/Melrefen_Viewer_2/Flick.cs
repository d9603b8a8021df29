/*
 * Decodes FLI and FLC animations and plays them into a MainWindow's bitmap. init reads the
 * 128-byte file header, records the file name, window, size and speed, and reports whether the
 * file looks playable. run must come after it, since it reopens the file, rereads that header and
 * relies on those fields. run then walks each frame's chunks in file order, updating a shared
 * 256-entry palette and an index buffer that carries over from frame to frame, so delta chunks
 * patch the previous picture. After any frame whose pixels changed, the buffer becomes BGRA bytes
 * posted to the window's dispatcher, and playback sleeps between frames while following the
 * window's pause and stop flags.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.IO;

namespace Melrefen_Viewer_2
{
    public class Flick
    {

        /// <summary>
        /// One palette entry; the drawing step writes its channels into the output in blue, green,
        /// red order.
        /// </summary>
        private struct Pixel
        {
            public byte r;
            public byte g;
            public byte b;
        }
        /// <summary>
        /// Starts all black and lives as long as the instance, so palette chunks change it for
        /// every later frame and for any later run on the same object.
        /// </summary>
        private Pixel[] my_rgb = new Pixel[256];
        public int bmhd_w;										// Width in pixels
        public int bmhd_h;										// Height in pixels
        /// <summary>
        /// Stays at 8: run reads the header's depth into a local of the same name and reports that
        /// to the window instead.
        /// </summary>
        public int bmhd_d = 8;									// Colour depth in BPP
        public int bmhd_frames;                     // Total frames in the animation (based on old and new headers)
        public int bmhd_fps;								// Speed for FLI/FLC files. Frames per second...
        public const string bmhd_type = "FLI/FLC Animation";	// Type of file... 
        /// <summary>
        /// Set by init and reopened by run, which reads the file again from the start.
        /// </summary>
        private string fn;
        private MainWindow frame;



        /// <summary>
        /// Returns true only for the two known magic values with a nonzero width and height; a
        /// missing file returns false. A file shorter than 128 bytes makes ReadExactly throw out of
        /// this method, since it has no catch. The format name goes into the window's info_comp
        /// even when the type is unknown.
        /// </summary>
        public bool init(string filename, MainWindow parent)
        {
            bool rv = false;
            fn = filename;
            frame = parent;


            if (System.IO.File.Exists(fn))
            {
                using (Stream input = System.IO.File.OpenRead(fn))
                {


                    byte[] head = new byte[128];

                    input.ReadExactly(head);

                    // Bytes 4 and 5 hold the magic number that tells the older FLI format from the
                    // newer FLC one.
                    int what = Utils.byte_swap(head[4], head[5]);
                    switch (what)
                    {
                        case 0xaf11:
                            Console.WriteLine("Old FLI file");
                            frame.info_comp = "FLI (0xAF11)";
                            // Bytes 16 and 17 hold the speed field in both formats, though its
                            // unit differs.
                            int fps = Utils.byte_swap(head[16], head[17]);
                            Console.WriteLine("FPS: " + fps.ToString());
                            // The header's speed field counts jiffies of 1/70 s, so 70 divided by
                            // it gives frames per second; for example 5 gives 14 fps. A speed of
                            // zero is taken as one jiffy.
                            bmhd_fps = 70 / Math.Max(fps, 1);
                            rv = true;
                            break;
                        case 0xaf12:
                            frame.info_comp = "FLC (0xAF12)";
                            Console.WriteLine("New FLC file");
                            // In FLC the speed field is milliseconds per frame, so 1000 divided by
                            // it gives frames per second; for example 66 gives 15 fps. Integer
                            // division means any speed above 1000 yields 0, which run plays at 1 fps.
                            bmhd_fps = 1000 / Math.Max(Utils.byte_swap(head[16], head[17]), 1);
                            rv = true;
                            break;
                        // An unknown magic still gets a speed worked out in FLC units, but rv
                        // stays false.
                        default:
                            frame.info_comp = "Unknown FLI/FLC";
                            Console.WriteLine("Unknown FLI/FLC Type" + what.ToString());
                            bmhd_fps = 1000 / Math.Max(Utils.byte_swap(head[16], head[17]), 1);
                            break;
                    }

                    // Width and height come from bytes 8 to 11; either being zero fails the check
                    // even for a known type.
                    bmhd_w = Utils.byte_swap(head[8], head[9]);
                    bmhd_h = Utils.byte_swap(head[10], head[11]);
                    if (bmhd_w == 0 || bmhd_h == 0)
                    {
                        rv = false;
                    }

                }

            }



            return rv;
        }

        /// <summary>
        /// Reads a chunk's body, whose length is the chunk length minus the 6-byte chunk header
        /// already consumed. A length below 6, or one that runs past the end of the stream, throws
        /// IOException before any allocation; a length of exactly 6 gives an empty array.
        /// </summary>
        private static byte[] read_chunk(Stream input, int chunk_len)
        {
            int size = chunk_len - 6;
            if (size < 0 || size > input.Length - input.Position)
                throw new IOException("Invalid chunk length: " + chunk_len.ToString());
            byte[] buf = new byte[size];
            input.ReadExactly(buf);
            return buf;
        }

        /// <summary>
        /// Returns data[ix] as a value from 0 to 255 and advances ix. Running off either end throws
        /// IOException, so a decoder reading through it ends in run's catch on truncated data
        /// instead of an index error.
        /// </summary>
        private static int next_byte(byte[] data, ref int ix)
        {
            if (ix < 0 || ix >= data.Length)
                throw new IOException("Chunk data ends early");
            return data[ix++];
        }

        /// <summary>
        /// Plays the whole animation on the calling thread, blocking in Thread.Sleep between frames
        /// until the last frame or a stop. A malformed or truncated file ends playback through
        /// IOException, which covers the EndOfStreamException from ReadExactly; other exception
        /// types are not caught here.
        /// </summary>
        public void run()
        {
            try
            {

                if (System.IO.File.Exists(fn))
                {
                    using Stream input = System.IO.File.OpenRead(fn);

                    byte[] head = new byte[128];


                    input.ReadExactly(head);

                    // This local shadows the field and is only reported to the window; decoding
                    // always treats each pixel as a one-byte palette index.
                    int bmhd_d = Utils.byte_swap(head[12], head[13]);
                    Console.WriteLine("Res: " + bmhd_w.ToString() + " x " + bmhd_h.ToString() + " x " + bmhd_d.ToString());
                    // Indexed as [x, row] and starting all zero, so any pixel not yet written
                    // shows palette entry 0. It lasts for the whole run, which is what lets delta
                    // chunks change only part of the picture.
                    int[,] imgPixels = new int[bmhd_w, bmhd_h];

                    // The frame count from bytes 6 and 7 is stored here in run, not in init.
                    bmhd_frames = Utils.byte_swap(head[6], head[7]);
                    Console.WriteLine("Frames: " + bmhd_frames.ToString() + " @ " + bmhd_fps.ToString() + " fps");
                    // The window's info fields are filled before decoding starts, so they are set
                    // even if a later frame fails.
                    frame.info_w = bmhd_w;
                    frame.info_h = bmhd_h;
                    frame.info_d = bmhd_d;
                    frame.info_type = bmhd_type;
                    frame.info_frames = bmhd_frames;
                    frame.info_fps = bmhd_fps;

                    byte[] frame_header = new byte[16];
                    bool draw = false;
                    byte[] chunk_header = new byte[6];
                    // Reused by each chunk decoder to hold that chunk's bytes.
                    byte[] data = new byte[1];


                    // Four bytes per pixel in blue, green, red, alpha order, row by row; a 320 by
                    // 200 animation needs 256000 bytes.
                    byte[] rgb = new byte[bmhd_w * bmhd_h * 4];

                    // Covers the full width and height, so each posted frame rewrites that whole
                    // area of the bitmap from its top-left corner.
                    Int32Rect bitmap_rect = new Int32Rect(0, 0, bmhd_w, bmhd_h);

                    int y, t;

                    // Frames are read one after another straight after the 128-byte header, each
                    // 16-byte frame header followed directly by its chunks.
                    for (int frameno = 0; frameno < bmhd_frames; frameno++)
                    {
                        // Each 16-byte frame header is read in full, with the chunk count at bytes
                        // 6 and 7. The chunk loop below runs once per chunk named in that count.
                        input.ReadExactly(frame_header);
                        int chunks = Utils.byte_swap(frame_header[6], frame_header[7]);
                        // Reset per frame, so a frame holding only palette or skipped chunks posts
                        // nothing.
                        draw = false;
                        for (int chunkno = 0; chunkno < chunks; chunkno++)
                        {
                            input.ReadExactly(chunk_header);
                            // Each chunk header is a 4-byte length, which counts these 6 bytes,
                            // followed by a 2-byte type.
                            int chunk_len = Utils.swp(chunk_header[0], chunk_header[1], chunk_header[2], chunk_header[3]);
                            int chunk_typ = Utils.byte_swap(chunk_header[4], chunk_header[5]);

                            switch (chunk_typ)
                            {
                                case 11: // 64-Level Color Palette Chunk
                                    {
                                        // The position is already past the chunk header, hence the
                                        // minus 6; seeking here afterwards skips any bytes the
                                        // packets did not use.
                                        long chunk_end = input.Position + chunk_len - 6;
                                        byte[] palette_header = new byte[4];
                                        input.ReadExactly(palette_header);
                                        // Each packet skips palette_header[2] entries, then sets
                                        // palette_header[3] of them.
                                        int first = 0;
                                        for (int packet = Utils.byte_swap(palette_header[0], palette_header[1]); packet > 0; packet--)
                                        {
                                            first += palette_header[2];
                                            int ncols = palette_header[3];
                                            // A count byte of 0 means 256 entries; one packet with
                                            // skip 0 and count 0 reads 768 bytes and fills the
                                            // whole palette.
                                            if (ncols == 0) ncols = 256;
                                            if (ncols < 0) ncols += 256;
                                            data = new byte[ncols * 3];
                                            input.ReadExactly(data);
                                            int ix = 0;
                                            for (int j = 0; j < ncols; j++)
                                            {
                                                int r = data[ix]; if (r < 0) r += 256;
                                                int g = data[ix + 1]; if (g < 0) g += 256;
                                                int b = data[ix + 2]; if (b < 0) b += 256;
                                                ix += 3;
                                                // These palette values run from 0 to 63, so shifting
                                                // left by two scales them to 0 to 252; 63 becomes
                                                // 252.
                                                r = r << 2;
                                                g = g << 2;
                                                b = b << 2;
                                                // Masking with 255 wraps an index past the end back
                                                // to the start instead of overrunning the array.
                                                my_rgb[(first + j) & 255].r = (byte)r;
                                                my_rgb[(first + j) & 255].g = (byte)g;
                                                my_rgb[(first + j) & 255].b = (byte)b;
                                            }
                                            first += ncols;
                                            // The next packet's skip and count bytes are read into
                                            // palette_header[2] and [3]; after the last packet
                                            // nothing more is read.
                                            if (packet > 1)
                                                input.ReadExactly(palette_header, 2, 2);
                                        }
                                        input.Seek(chunk_end, SeekOrigin.Begin);
                                        break;
                                    }
                                case 12: // 0xC - Delta Frame
                                    {
                                        data = read_chunk(input, chunk_len);
                                        if (data.Length < 4)
                                            throw new IOException("Delta chunk too short");
                                        // The first word is the first row to change and the second
                                        // the number of rows; 10 and 3 update rows 10, 11 and 12,
                                        // and every other row keeps the last frame's pixels.
                                        y = Utils.byte_swap(data[0], data[1]);
                                        t = Utils.byte_swap(data[2], data[3]);
                                        if (y < 0 || t < 0 || y + t > bmhd_h)
                                            throw new IOException("Delta chunk rows out of range");
                                        int ix = 4;
                                        for (int row = y; row < y + t; row++)
                                        {
                                            int x = 0;
                                            // Each row begins with a packet count byte, and x
                                            // restarts at the left edge for each row.
                                            int nopacket = next_byte(data, ref ix);
                                            if (nopacket < 0) nopacket += 256;
                                            for (int k = 0; k < nopacket; k++)
                                            {
                                                int skip = next_byte(data, ref ix);
                                                if (skip < 0) skip += 256;
                                                x += skip;
                                                // The count is signed: a positive count copies that
                                                // many following bytes, a negative one repeats the
                                                // single next byte, and zero writes nothing. Skip 3,
                                                // count -4 and byte 7 set pixels 3 to 6 to 7.
                                                int count = (sbyte)next_byte(data, ref ix);
                                                if (count > 0)
                                                {
                                                    // This check on the run's end position keeps every
                                                    // write inside the row, whatever x the skips have
                                                    // reached.
                                                    if (x + count > bmhd_w)
                                                        throw new IOException("Delta packet out of range");
                                                    for (int u = 0; u < count; u++)
                                                    {
                                                        int index = next_byte(data, ref ix);
                                                        if (index < 0) index += 256;
                                                        imgPixels[x, row] = index;
                                                        x++;
                                                    }
                                                }
                                                else if (count < 0)
                                                {
                                                    count = -count;
                                                    if (x + count > bmhd_w)
                                                        throw new IOException("Delta packet out of range");

                                                    int index = next_byte(data, ref ix);
                                                    if (index < 0) index += 256;
                                                    for (int u = 0; u < count; u++)
                                                    {
                                                        imgPixels[x, row] = index;
                                                        x++;
                                                    }

                                                }
                                            }
                                        }
                                        draw = true;
                                    }
                                    break;
                                // Same packet layout as chunk 11, but the colour bytes are full 0
                                // to 255 values stored unchanged.
                                case 4: // 256-Color Palette Chunk
                                    {
                                        long chunk_end = input.Position + chunk_len - 6;
                                        byte[] palette_header = new byte[4];
                                        input.ReadExactly(palette_header);
                                        int first = 0;
                                        for (int packet = Utils.byte_swap(palette_header[0], palette_header[1]); packet > 0; packet--)
                                        {
                                            first += palette_header[2];
                                            int ncols = palette_header[3];
                                            if (ncols == 0) ncols = 256;
                                            if (ncols < 0) ncols += 256;
                                            data = new byte[ncols * 3];
                                            input.ReadExactly(data);
                                            int ix = 0;
                                            for (int j = 0; j < ncols; j++)
                                            {
                                                byte r = data[ix];
                                                byte g = data[ix + 1];
                                                byte b = data[ix + 2];
                                                ix += 3;
                                                my_rgb[(first + j) & 255].r = r;
                                                my_rgb[(first + j) & 255].g = g;
                                                my_rgb[(first + j) & 255].b = b;

                                            }
                                            first += ncols;
                                            if (packet > 1)
                                                input.ReadExactly(palette_header, 2, 2);
                                        }
                                        input.Seek(chunk_end, SeekOrigin.Begin);
                                        break;
                                    }
                                case 7: // 0x7 - Word Delta Frame
                                    {
                                        data = read_chunk(input, chunk_len);
                                        int ix = 0;
                                        // The first word counts the lines. Each line starts with words
                                        // that skip lines (top bits 11) or set the last pixel (top bits
                                        // 10), then a packet count.
                                        int lines = Utils.byte_swap((byte)next_byte(data, ref ix), (byte)next_byte(data, ref ix));
                                        // row counts screen rows, while line counts only the
                                        // encoded lines, since skip words move row without using
                                        // up a line.
                                        int row = 0;
                                        for (int line = 0; line < lines; line++)
                                        {
                                            int word;
                                            do
                                            {
                                                word = Utils.byte_swap((byte)next_byte(data, ref ix), (byte)next_byte(data, ref ix));
                                                // Words are taken here as 16-bit values; top bits 11
                                                // mark a negative line skip, so 0x10000 minus the
                                                // word is the number of rows skipped, for example
                                                // 0xFFFD skips 3.
                                                if ((word & 0xC000) == 0xC000)
                                                    row += 0x10000 - word;
                                                else if ((word & 0xC000) == 0x8000 && row < bmhd_h)
                                                    imgPixels[bmhd_w - 1, row] = word & 0xFF;
                                            }
                                            while ((word & 0x8000) != 0);
                                            // The loop above stops at the first word with bit 15
                                            // clear, and the row it has reached must be on screen
                                            // before any packet writes to it.
                                            if (row >= bmhd_h)
                                                throw new IOException("Delta chunk rows out of range");
                                            int x = 0;
                                            // word here is that last word read, used as this row's
                                            // packet count.
                                            for (int k = 0; k < word; k++)
                                            {
                                                x += next_byte(data, ref ix);
                                                // A positive count copies that many pixel pairs, and a
                                                // negative one repeats a single pair.
                                                int count = (sbyte)next_byte(data, ref ix);
                                                // The run's end is checked in pixels, two per
                                                // counted pair; count -3 at x 10 ends at 16, which
                                                // must not exceed the width.
                                                if (x + Math.Abs(count) * 2 > bmhd_w)
                                                    throw new IOException("Delta packet out of range");
                                                if (count > 0)
                                                {
                                                    for (int u = 0; u < count * 2; u++)
                                                    {
                                                        imgPixels[x, row] = next_byte(data, ref ix);
                                                        x++;
                                                    }
                                                }
                                                else if (count < 0)
                                                {
                                                    // Lo 5 and hi 9 with count -3 write 5, 9, 5, 9, 5,
                                                    // 9.
                                                    int lo = next_byte(data, ref ix);
                                                    int hi = next_byte(data, ref ix);
                                                    for (int u = 0; u < -count; u++)
                                                    {
                                                        imgPixels[x, row] = lo;
                                                        imgPixels[x + 1, row] = hi;
                                                        x += 2;
                                                    }
                                                }
                                            }
                                            // Moves on after this line's packets; skip words for
                                            // the next line add on top of this.
                                            row++;
                                        }
                                        draw = true;
                                    }
                                    break;
                                // These types are skipped, a black frame included, so the picture
                                // stays as it was. The seek moves past the body from just after
                                // the chunk header, so the next read is the following chunk
                                // header.
                                case 13: //0xD - Black Frame
                                case 14: // 0xE Don't Know 'Aggi' File Preview...
                                default:
                                    Console.WriteLine(chunk_typ.ToString() + ". Unknown Chunk [" + chunk_len.ToString() + "]");
                                    input.Seek(chunk_len - 6, System.IO.SeekOrigin.Current);
                                    break;
                                case 15:
                                    // A whole frame, run-length coded row by row from the top;
                                    // each row is decoded until it fills the width.
                                    data = read_chunk(input, chunk_len);
                                    {
                                        int ix1 = 0;
                                        for (int row = 0; row < bmhd_h; row++)
                                        {
                                            int w = 0;
                                            // Each row's first byte is a packet count that is read
                                            // past; the row ends by width instead.
                                            _ = next_byte(data, ref ix1);
                                            do
                                            {
                                                // Signed like the delta chunk's count but with the
                                                // meanings swapped: positive repeats the next byte,
                                                // negative copies that many literal bytes. 3, 9
                                                // gives three 9s, and -2, 4, 5 gives 4 then 5; a
                                                // zero reads and writes nothing.
                                                int v = (sbyte)next_byte(data, ref ix1);
                                                if (v > 0)
                                                {
                                                    if (w + v > bmhd_w)
                                                        throw new IOException("Run out of range");
                                                    int col = next_byte(data, ref ix1);
                                                    if (col < 0) col += 256;
                                                    // y is borrowed as a loop counter; the drawing step
                                                    // sets it back to 0 before using it as an output
                                                    // offset.
                                                    for (y = 0; y < v; y++)
                                                    {
                                                        imgPixels[w, row] = col;
                                                        w++;
                                                    }
                                                }
                                                else
                                                {
                                                    v = -v;
                                                    if (w + v > bmhd_w)
                                                        throw new IOException("Run out of range");
                                                    for (y = 0; y < v; y++)
                                                    {
                                                        int col = next_byte(data, ref ix1);
                                                        if (col < 0) col += 256;
                                                        imgPixels[w, row] = col;
                                                        w++;
                                                    }
                                                }
                                            } while (w < bmhd_w);


                                        }
                                    }
                                    draw = true;
                                    break;
                                case 16:
                                    {
                                        data = read_chunk(input, chunk_len);
                                        // A raw frame holds width times height index bytes in row
                                        // order; the long cast keeps that product from overflowing
                                        // int.
                                        if (data.Length < (long)bmhd_w * bmhd_h)
                                            throw new IOException("Frame chunk too short");
                                        int idx = 0;
                                        for (int q = 0; q < bmhd_h; q++)
                                        {
                                            for (int q1 = 0; q1 < bmhd_w; q1++)
                                            {
                                                int col = data[idx];
                                                if (col < 0) col += 256;
                                                imgPixels[q1, q] = col;
                                                idx++;
                                            }

                                        }
                                    }
                                    draw = true;
                                    break;
                            }

                        }

                        // Each index goes through the palette as it stands after all of this
                        // frame's chunks, so a palette change in the same frame shows at once.
                        if (draw)
                        {
                            y = 0;
                            // y now walks the output in steps of 4 bytes; for pixel (j, v) it
                            // equals (v times width plus j) times 4.
                            for (int v = 0; v < bmhd_h; v++)
                                for (int j = 0; j < bmhd_w; j++)
                                {
                                    t = imgPixels[j, v];
                                    rgb[y] = my_rgb[t].b;
                                    rgb[y + 1] = my_rgb[t].g;
                                    rgb[y + 2] = my_rgb[t].r;
                                    rgb[y + 3] = 0xff;
                                    y += 4;
                                }

                            // BeginInvoke returns at once, and the next decode rewrites rgb, so each
                            // frame hands on its own copy.
                            byte[] shown = (byte[])rgb.Clone();
                            // WritePixels takes a stride of width times 4 bytes; the window's
                            // bitmap and image are touched only inside this dispatcher callback.
                            frame.Dispatcher.BeginInvoke(() =>
                            {
                                this.frame.bm.Lock();
                                this.frame.bm.WritePixels(bitmap_rect, shown, this.bmhd_w * 4, 0);
                                frame.bm.Unlock();
                                this.frame.bimage.Source = this.frame.bm;
                            });


                        }



                        // Sleeps at least one frame period, then keeps sleeping while paused. Stop
                        // is checked on each pass, so it also ends a pause. A bmhd_fps of 0 plays
                        // at 1 fps.
                        do
                        {
                            System.Threading.Thread.Sleep(1000 / Math.Max(bmhd_fps, 1));
                            if (frame.stop_playback)
                            {
                                Console.WriteLine("Stopping FLIC Playback...");
                                break;
                            }
                        }
                        while (frame.pause_playback);

                        // The break above leaves only the sleep loop; this one ends the frame
                        // loop.
                        if (frame.stop_playback) break;

                    }
                    // This is reached on normal completion or on stop; the catch below resets the
                    // button when an IOException skips it, and the stream is closed either way.
                    frame.set_play_button();
                    input.Close();
                }

            }
            catch (System.IO.IOException ex)
            {
                // Messages go only to the console; the window's info fields set before the failure
                // keep their values.
                Console.WriteLine("FLC : Problem loading the file!");
                Console.WriteLine(ex);
                frame.set_play_button();
            }

        }

    }
}
