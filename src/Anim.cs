/*
 * Plays an Amiga IFF ANIM file by walking its chunks, decoding each frame into planar page
 * buffers, converting the shown page to 32-bit pixels and handing a bitmap to a View. init must
 * run first: it stores the file name and View, checks the form type and reads the first bitmap
 * header. run then reopens the file and reads chunks until a BODY or DLTA completes a frame. It
 * alternates between two pages, so each delta edits the page shown two frames earlier. decode_body
 * and decode_delta fill those pages, and cydraw turns them into the rgb array using the shared
 * palette and HAM state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

public class Anim {
    /// <summary>
    /// One palette entry; each component holds a 0-255 value from CMAP, or half of one for
    /// extra-half-bright entries.
    /// </summary>
    struct Pixel {
        public int r;
        public int g;
        public int b;
    }
    
    /// <summary>
    /// Width, height and depth are overwritten by every BMHD chunk, in init and again in run;
    /// decode_delta uses them to index the page buffers, so they must match the current pages.
    /// </summary>
    public int  bmhd_w;         // Width
    public int  bmhd_h;         // Height
    public int  bmhd_d;         // Depth
    public const string bmhd_type = "Amiga ILBM Animation";   // File Type
    /// <summary>
    /// Frames per second, used only for the sleep between frames; an ANHD chunk replaces it, so
    /// without one playback runs at 4 frames per second (250 ms per frame).
    /// </summary>
    private int bmhd_fps = 4;
    /// <summary>
    /// Only ever changed to "Uncompressed" when a BMHD reports compression 0; it is not set back
    /// for a later compressed header.
    /// </summary>
    public string bmhd_comp_txt = "Compressed";

    /// <summary>
    /// One packed ARGB int per pixel in row-major order, allocated on each BMHD in run; cydraw
    /// fills it and run copies it straight into the bitmap.
    /// </summary>
    private int[] rgb;
    /// <summary>
    /// 256-entry palette; cydraw masks indexes with Length-1, which keeps them in range only
    /// because the length is a power of two.
    /// </summary>
    private Pixel[] my_rgb = new Pixel[256];
    /// <summary>
    /// Set by a CAMG chunk and reset at the start of each run; when true, cydraw treats the top two
    /// bits of 6- and 8-plane pixels as hold-and-modify controls.
    /// </summary>
    private bool HAM;
    private string fn;
    /// <summary>
    /// The View passed to init; run reads its stop and pause flags and sends each bitmap to it, so
    /// run needs init to have been called first.
    /// </summary>
    private View frame;

    /// <summary>
    /// Converts one interleaved planar page into rgb. Each row holds planes consecutive plane rows
    /// of needed(width) bytes, so a row starts at hh*needed*planes, and plane p of byte column mod
    /// sits p*needed bytes further on. Bit 7 of each byte is the leftmost of its 8 pixels, and
    /// plane p supplies bit p of that pixel's value. Below 24 planes the value is a palette index;
    /// with 24 or more, planes 0-7, 8-15 and 16-23 give red, green and blue directly.
    /// </summary>
    private void cydraw(byte[] from, int width, int height, int planes) {
        int offs=0;
        int b, p, c, d, e, g, h, k, l, m, n;
        int[] vals = new int[8];
        int[] vals0 = new int[8];
        int[] vals8 = new int[8];
        int r, gr, bl;
        int r_old=0, gr_old=0, bl_old=0;
        // Bytes per plane row, always even; with width 100 it is 14, so each row carries 112
        // pixels, of which the last 12 are padding.
        int needed_bmhd = needed(width);
        
        for(int hh=0; hh<height; hh++) {
            b=offs;
            int wx=0;
            // HAM holds start from black at every row, so a modify pixel at the left edge changes
            // one channel of 0,0,0.
            r_old=0;
            gr_old=0;
            bl_old=0;
            for(int mod=0; mod<needed_bmhd; mod++) {
                // The accumulators are added into, so they must be cleared for every byte column.
                Array.Clear(vals, 0, vals.Length);
                Array.Clear(vals0, 0, vals0.Length);
                Array.Clear(vals8, 0, vals8.Length);

                if(planes<24) {
                    c=b;
                    // Example with 2 planes: a plane 0 byte of 0x80 and a plane 1 byte of 0xC0
                    // give vals[0]=3 and vals[1]=2 for the first two pixels of the column.
                    for(p=0; p<planes; p++) {
                        n=from[c]&1;
                        m=(from[c]&2)>>1;
                        l=(from[c]&4)>>2;
                        k=(from[c]&8)>>3;
                        h=(from[c]&16)>>4;
                        g=(from[c]&32)>>5;
                        e=(from[c]&64)>>6;
                        d=(from[c]&128)>>7;
                        vals[0]+=d<<p;
                        vals[1]+=e<<p;
                        vals[2]+=g<<p;
                        vals[3]+=h<<p;
                        vals[4]+=k<<p;
                        vals[5]+=l<<p;
                        vals[6]+=m<<p;
                        vals[7]+=n<<p;
                        c+=needed_bmhd;
                    }
                }
                else {
                    // For deep images only the first 24 planes are read here, eight per colour
                    // channel, each giving one bit of an 8-bit component.
                    c=b;
                    for(p=0; p<8; p++) {
                        n=from[c]&1;
                        m=(from[c]&2)>>1;
                        l=(from[c]&4)>>2;
                        k=(from[c]&8)>>3;
                        h=(from[c]&16)>>4;
                        g=(from[c]&32)>>5;
                        e=(from[c]&64)>>6;
                        d=(from[c]&128)>>7;
                        vals[0]+=d<<p;
                        vals[1]+=e<<p;
                        vals[2]+=g<<p;
                        vals[3]+=h<<p;
                        vals[4]+=k<<p;
                        vals[5]+=l<<p;
                        vals[6]+=m<<p;
                        vals[7]+=n<<p;
                        c+=needed_bmhd;
                    }
                    for(p=8; p<16; p++) {
                        n=from[c]&1;
                        m=(from[c]&2)>>1;
                        l=(from[c]&4)>>2;
                        k=(from[c]&8)>>3;
                        h=(from[c]&16)>>4;
                        g=(from[c]&32)>>5;
                        e=(from[c]&64)>>6;
                        d=(from[c]&128)>>7;
                        vals0[0]+=d<<(p-8);
                        vals0[1]+=e<<(p-8);
                        vals0[2]+=g<<(p-8);
                        vals0[3]+=h<<(p-8);
                        vals0[4]+=k<<(p-8);
                        vals0[5]+=l<<(p-8);
                        vals0[6]+=m<<(p-8);
                        vals0[7]+=n<<(p-8);
                        c+=needed_bmhd;
                    }
                    for(p=16; p<24; p++) {
                        n=from[c]&1;
                        m=(from[c]&2)>>1;
                        l=(from[c]&4)>>2;
                        k=(from[c]&8)>>3;
                        h=(from[c]&16)>>4;
                        g=(from[c]&32)>>5;
                        e=(from[c]&64)>>6;
                        d=(from[c]&128)>>7;
                        vals8[0]+=d<<(p-16);
                        vals8[1]+=e<<(p-16);
                        vals8[2]+=g<<(p-16);
                        vals8[3]+=h<<(p-16);
                        vals8[4]+=k<<(p-16);
                        vals8[5]+=l<<(p-16);
                        vals8[6]+=m<<(p-16);
                        vals8[7]+=n<<(p-16);
                        c+=needed_bmhd;
                    }
                }

                for(int ww=0; ww<8; ww++) {
                    if(planes<24) {
                        // Masking with 255 keeps an index built from up to 23 planes inside the
                        // palette; in HAM mode this palette colour survives only when the control
                        // bits are zero.
                        int ci = vals[ww] & (my_rgb.Length-1);
                        r=my_rgb[ci].r;
                        gr=my_rgb[ci].g;
                        bl=my_rgb[ci].b;
                        
                        if(HAM) {
                            // Plane counts other than 6 and 8 keep the palette colour while still
                            // updating the held values.
                            switch(planes) {
                                case 6:
                                    // HAM6 uses bits 4-5 as the control: 01 sets blue, 10 red and
                                    // 11 green, each from the low 4 bits shifted up by 4, with the
                                    // other two channels held from the previous pixel. Example:
                                    // value 42 has control 10, so red becomes 10<<4 = 160.
                                    if((vals[ww] & 48) == 32) {
                                        r = (vals[ww]&15)<<4;
                                        gr = gr_old;
                                        bl = bl_old;
                                    }
                                    if((vals[ww]& 48) == 48) {
                                        r = r_old;
                                        gr = (vals[ww]&15)<<4;
                                        bl = bl_old;
                                    }
                                    if((vals[ww] & 48) == 16) {
                                        r = r_old;
                                        gr = gr_old;
                                        bl = (vals[ww]&15)<<4;
                                    }
                                    break;
                                case 8:
                                    // HAM8 uses bits 6-7 the same way with a 6-bit value shifted
                                    // up by 2, so value 0x85 sets red to 5<<2 = 20.
                                    if((vals[ww] & 192) == 128) {
                                        r = ((vals[ww]&63)<<2);
                                        gr = gr_old;
                                        bl = bl_old;
                                    }
                                    if((vals[ww]&192) == 192) {
                                        r = r_old;
                                        gr = ((vals[ww]&63)<<2);
                                        bl = bl_old;
                                    }
                                    if((vals[ww] & 192) == 64) {
                                        r = r_old;
                                        gr = gr_old;
                                        bl = ((vals[ww]&63)<<2);
                                    }
                                    break;
                            }
                            // The colour just produced, whether from the palette or a modify,
                            // becomes the hold for the next pixel in the row.
                            r_old=r;
                            gr_old=gr;
                            bl_old=bl;
                        }
                    }
                    else {
                        r=vals[ww];
                        gr=vals0[ww];
                        bl=vals8[ww];
                    }
                    int c3;
                    c3 = (hh*width)+wx;
                    // -16777216 is 0xFF000000, an opaque alpha, with red, green and blue packed
                    // into the lower three bytes.
                    rgb[c3] = -16777216 + ((r&0xff)<<16) + ((gr&0xff)<<8) + (bl&0xff);
                    
                    wx++;

                    // The last byte column can hold padding pixels past the image width; this
                    // break and the one after it stop them from being written into the next row.
                    if(wx==width)
                        break;
                }
                b+=1;
                if(wx==width)
                    break;
            }
            // b restarts from this row start, so padding columns skipped by the breaks never shift
            // the rows that follow.
            offs+=needed_bmhd*planes;
        }
    }

    /// <summary>
    /// Reads a whole chunk body after its 8-byte header. The size is checked against the bytes left
    /// in the stream before allocating, so a negative or oversized length raises
    /// EndOfStreamException rather than causing a huge allocation. IFF pads odd-sized chunks with
    /// one byte, which is skipped so the next header lines up; for example, a 7-byte chunk consumes
    /// 8 bytes.
    /// </summary>
    private static byte[] read_chunk(Stream s, int size) {
        if(size < 0 || size > s.Length - s.Position)
            throw new EndOfStreamException("Chunk size out of range");
        byte[] data = new byte[size];
        s.ReadExactly(data);
        if((size&1)==1)
            s.ReadByte();
        return data;
    }

    /// <summary>
    /// Bytes needed for one plane row: one per 8 pixels, rounded up, then up to an even count so
    /// rows stay word-aligned. Width 320 gives 40, width 100 gives 13 and then 14, and a width of 0
    /// or less gives 0.
    /// </summary>
    private int needed(int w) {
        int n=0;
        while(w>0) {
            w-=8;
            n++;
        }
        if((n&1)==1)
            n++;

        return n;
    }

    /// <summary>
    /// Reads only enough of the file to validate and size it: it checks the form type, then walks
    /// chunks until the first BMHD, storing width, height and depth. It returns true only after a
    /// BMHD has been read; a missing file or a non-ANIM form gives false.
    /// </summary>
    public Boolean init(string filename, View parent) {
        fn=filename;
        frame=parent;
        Boolean ret=false;
        if(File.Exists(fn)) {
            using(Stream f = File.OpenRead(fn)) {
                byte[] temp_buf=new byte[12];
                f.ReadExactly(temp_buf);
                // Bytes 8-11 follow the outer FORM's 4-byte ID and 4-byte size, so they hold the
                // form type.
                string temp = ""+(char)temp_buf[8]+(char)temp_buf[9]+(char)temp_buf[10]+(char)temp_buf[11];
                if(temp=="ANIM") {
                    Console.WriteLine("Amiga IFF Animation");
                }
                else
                {
                    Console.WriteLine("Not IFF Animation! ID {0}",temp);
                    return false;
                }
                
                byte[] temp_buf2=new byte[8];
                byte[] buf=new byte[20];
                int cmp=0;
                int msk=0, plns=0, siz;
                Boolean finished = false;

                do{
                    f.ReadExactly(temp_buf2);
                    temp = ""+(char)temp_buf2[0]+(char)temp_buf2[1]+(char)temp_buf2[2]+(char)temp_buf2[3];
                    siz=Utils.swp(temp_buf2[7],temp_buf2[6],temp_buf2[5],temp_buf2[4]);
                    switch(temp) {
                        case "FORM":
                            Console.WriteLine("- Init --------------");
                            Console.WriteLine("Loading Frame");
                            Console.WriteLine("-> ID  : {0}",temp);
                            Console.WriteLine("-> Size  : {0}",siz);
                            // A FORM body begins with its own 4-byte type, so only that is read,
                            // and the nested chunks are then read as siblings.
                            byte[] t_buf2=new byte[4];
                            f.ReadExactly(t_buf2);
                            break;
                        case "BMHD":
                            // Reads a fixed 20 bytes whatever the chunk size says; width and
                            // height are 16-bit values at offsets 0 and 2, depth is at 8 and
                            // compression at 10.
                            f.ReadExactly(buf);
                            bmhd_w=Utils.byte_swap(buf[1],buf[0]);
                            bmhd_h=Utils.byte_swap(buf[3],buf[2]);
                            plns=buf[8];
                            cmp=buf[10];
                            // Example: 320x200 with 5 planes needs 40*200*5 = 40000 bytes.
                            int b=needed(bmhd_w)*bmhd_h*plns;
                            Console.WriteLine("Loading Bitmap Header");
                            Console.WriteLine("-> Size  : {0}",siz);
                            Console.WriteLine("-> Dimensions  : {0} x {1} x {2}",bmhd_w,bmhd_h,plns);
                            Console.WriteLine("-> Compression  : {0}",cmp);
                            if(cmp==0)
                                bmhd_comp_txt="Uncompressed";
                            Console.WriteLine("-> Mask  : {0}",msk);
                            Console.WriteLine("-> Pic Bytes  : {0}",b);
                            bmhd_d = plns;
                            ret=true;
                            finished=true;
                            break;
                        default:
                            Console.WriteLine("Skipping Chunk! {0}",temp);
                            // Any other chunk, such as a colour map, is skipped whole, including
                            // its padding.
                            read_chunk(f, siz);
                            break;
                    }
                    
                } while(!finished);
            }
        }
        return ret;
    }
    /// <summary>
    /// Plays the file from its start. Each pass of the outer loop produces one frame: the inner
    /// loop reads chunks, updating header, palette and timing as they appear, until a BODY or DLTA
    /// marks the frame ready. The page is converted, copied into the bitmap and shown, then a sleep
    /// follows that repeats while paused. Playback ends when the FORM sizes read reach the outer
    /// size, when the View asks to stop, or when an IOException is caught.
    /// </summary>
    public void run() {
        HAM=false;
        if(File.Exists(fn)) {
            try {
            using(Stream fx = File.OpenRead(fn)) {
                byte[] temp_buf=new byte[12];
                fx.ReadExactly(temp_buf);
                // Size of the outer FORM; the nested FORM sizes are summed against it to find the
                // end.
                int siz=Utils.swp(temp_buf[7],temp_buf[6],temp_buf[5],temp_buf[4]); 
                
                // Start at 4
                int p_pos=4;
                int masking=0, compress=0, planes=0, b;
                Bitmap pic=new Bitmap(1,1);
                Rectangle rect = new Rectangle(0,0,1,1);

                // Anim frames
                int frame_num=-1;
                // Selects which page the next frame decodes into and shows; it flips after every
                // frame, so page1 and page2 alternate.
                int page=0;
                byte[] page1=new byte[0];
                byte[] page2=new byte[0];
                // Remembers a CAMG extra-half-bright flag so that a CMAP read after it also fills
                // the darker entries.
                Boolean extra_half=false;

                Boolean finished;
                do {
                    frame_num++;

                    finished = false;
                    byte[] temp_buf2=new byte[8];
                    byte[] buf=new byte[20];
                    Boolean frame_prcd = false;
                    BitmapData bmpData;
                    IntPtr ptr;

                    do {
                        fx.ReadExactly(temp_buf2);
                        string temp = ""+(char)temp_buf2[0]+(char)temp_buf2[1]+(char)temp_buf2[2]+(char)temp_buf2[3];
                        int siz3=Utils.swp(temp_buf2[7],temp_buf2[6],temp_buf2[5],temp_buf2[4]);
                        switch(temp) {
                            // Form
                            case "FORM":
                                frame_prcd=false;
                                byte[] t_buf2=new byte[4];
                                fx.ReadExactly(t_buf2);
                                // Each nested FORM adds its size plus its 8-byte header, so the
                                // count reaches siz when the last frame's FORM is entered, and the
                                // loop stops after that frame is shown.
                                p_pos+=siz3+8;
                                break;
                            case "ANHD":
                                // Reads a fixed 40 bytes; the 4 bytes at offsets 14-17 are taken
                                // as the frame period in sixtieths of a second, so a period of 15
                                // gives 4 fps, and a period of 0 is treated as 1, giving 60.
                                byte[] data=new byte[40];
                                fx.ReadExactly(data);
                                int period = Utils.swp(data[17],data[16],data[15],data[14]);
                                bmhd_fps=60/Math.Max(period,1);
                                break;
                            case "DLTA":
                                // Even frames patch page1 and odd ones page2, so each delta edits
                                // the page shown two frames before.
                                byte[] delta=read_chunk(fx, siz3);
                                if(page==0) {
                                    // A failed decode leaves the page untouched, and continue
                                    // returns to the loop test with frame_prcd still false, so
                                    // reading moves on to the next chunk without showing a frame.
                                    if(!decode_delta(delta,5,page1))
                                        continue;
                                }
                                else {
                                    if(!decode_delta(delta,5,page2))
                                        continue;
                                }
                                frame_prcd=true;
                                break;
                            case "BMHD":
                                fx.ReadExactly(buf);
                                bmhd_w=Utils.byte_swap(buf[1],buf[0]);
                                bmhd_h=Utils.byte_swap(buf[3],buf[2]);
                                planes=buf[8];
                                compress=buf[10];
                                // Every BMHD reallocates the pixel array, the bitmap and both
                                // pages to the new size, so a later header discards the pages
                                // decoded so far.
                                rgb = new int[bmhd_w*bmhd_h];
                                pic.Dispose();
                                pic=new Bitmap(bmhd_w,bmhd_h);
                                rect = new Rectangle(0, 0, pic.Width, pic.Height);
                                    
                                // Pic Bytes...
                                b=needed(bmhd_w)*bmhd_h*planes;
                                Console.WriteLine("Loading Bitmap Header");
                                Console.WriteLine("--> Size  : {0}",siz3);
                                Console.WriteLine("--> Dimensions  : {0} x {1} x {2}",bmhd_w,bmhd_h,planes);
                                Console.WriteLine("--> Compression  : {0}",compress);
                                if(compress==0)
                                    bmhd_comp_txt="Uncompressed";
                                Console.WriteLine("--> Mask  : {0}",masking);
                                Console.WriteLine("--> Pic Bytes  : {0}",b);
                                bmhd_d = planes;
                                page1=new byte[b];
                                page2=new byte[b];
                                break;
                            case "BODY":
                                Console.WriteLine("Loading BODY");
                                Console.WriteLine("--> Size  : {0}",siz3);
                                byte[] body=read_chunk(fx, siz3);
                                // BODY fills page1 and, if it decoded, copies it to page2, so both
                                // pages start from the same full picture for the deltas that
                                // follow. The frame counts as ready even when the compression
                                // method was unknown.
                                if(decode_body(body,page1,compress))
                                    Array.Copy(page1,page2,page1.Length);
                                frame_prcd=true;
                                break;
                            case "CAMG":
                                Console.WriteLine("Loading CAMG");
                                Console.WriteLine("--> Size  : {0}",siz3);
                                byte[] camg_d=new byte[4];
                                fx.ReadExactly(camg_d);
                                // Only bits 0x80 and 0x800 are tested: extra half-bright and
                                // hold-and-modify.
                                int camg=Utils.swp(camg_d[3],camg_d[2],camg_d[1],camg_d[0]);
                                if((camg&0x80)==0x80) {
                                    Console.WriteLine("--> Extra Half Bright");
                                    extra_half=true;
                                    // a colour map read before this chunk gets its half-bright colours here
                                    for(int xx=0; xx<32; xx++) {
                                        my_rgb[32+xx].r=(my_rgb[xx].r>>1);
                                        my_rgb[32+xx].g=(my_rgb[xx].g>>1);
                                        my_rgb[32+xx].b=(my_rgb[xx].b>>1);
                                    }
                                }
                                if((camg&0x800)==0x800) {
                                    Console.WriteLine("--> Hold And Modify (HAM)");
                                    HAM=true;
                                }
                                break;
                            case "CMAP":
                                Console.WriteLine("Loading Colour Map");
                                Console.WriteLine("--> Size  : {0}",siz3);
                                // Each colour takes 3 bytes, capped at 256 colours; for example, a
                                // 96-byte chunk gives 32 colours.
                                int numcolors = Math.Min(siz3/3, my_rgb.Length);
                                Console.WriteLine("--> Colours  : {0}",numcolors);
                                byte[] cmap=read_chunk(fx, siz3);
                                int pos=0;
                                for(int xx=0; xx<numcolors; xx++) {
                                    my_rgb[xx].r=cmap[pos];
                                    my_rgb[xx].g=cmap[pos+1];
                                    my_rgb[xx].b=cmap[pos+2];
                                    pos+=3;
                                }
                                if(extra_half) {
                                    pos=0;
                                    // With extra half-bright on, entries from 32 up receive each
                                    // colour's components halved, stopping at the end of the
                                    // palette.
                                    for(int xx=0; xx<numcolors && 32+xx<my_rgb.Length; xx++) {
                                        my_rgb[32+xx].r=(cmap[pos]>>1);
                                        my_rgb[32+xx].g=(cmap[pos+1]>>1);
                                        my_rgb[32+xx].b=(cmap[pos+2]>>1);
                                        pos+=3;
                                    }
                                }
                                break;
                            default:
                                Console.WriteLine("Unknown Chunk! {0}",temp);
                                read_chunk(fx, siz3);
                                break;
                        }
                    
                    } while (!frame_prcd);
                    
                    // cydraw uses the page just decoded; page flips only after it returns.
                    if(page==0) {
                        cydraw(page1,bmhd_w,bmhd_h,planes);
                    }
                    else {
                        cydraw(page2,bmhd_w,bmhd_h,planes);
                    }
                    page=1-page;

                    // Show it
                    bmpData = pic.LockBits(rect, ImageLockMode.ReadWrite, pic.PixelFormat);
                    ptr = bmpData.Scan0;
                    Marshal.Copy(rgb, 0, ptr, rgb.Length);
                    pic.UnlockBits(bmpData);
                    frame.show_frame(pic);
                    // Sleeps one frame period, for example 250 ms at 4 fps, and keeps sleeping
                    // while the View is paused; a stop request breaks out here and also ends the
                    // outer loop.
                    do {
                        System.Threading.Thread.Sleep(1000/Math.Max(bmhd_fps,1));
                        if(frame.stop_playback) {
                            Console.WriteLine("Stopping IFF ANIM Playback...");
                            break;
                        }
                    } while(frame.pause_playback);

                    // Ends once the summed FORM sizes reach the outer form size.
                    if(p_pos >= siz)
                        finished=true;
                } while(!finished && !frame.stop_playback);
            }
            } catch(IOException e) {
                // a file shorter than its chunks say ends playback here
                Console.WriteLine("ANIM : Problem loading the file!");
                Console.WriteLine(e);
            }
        }
        // Reached after a normal end, a stop or a caught read failure, so the View's play button
        // is restored in each of these cases.
        frame.set_play_button();
        Console.WriteLine("Finished IFF ANIM Playback!");
    }
    
    /// <summary>
    /// Applies a method 5 delta to an interleaved page. The page is first split into one contiguous
    /// block per plane, where one pixel column is reached by stepping width bytes. The ops are
    /// applied there and the result is interleaved back. All work is done on a copy, so any early
    /// false return leaves outframe unchanged; other method numbers skip the ops and return false.
    /// </summary>
    private Boolean decode_delta(byte[] data, int method, byte[] outframe) {
        Boolean good=false;
        int width = needed(bmhd_w);
        int plane_size = width*bmhd_h;
        // The 64-byte minimum covers the sixteen 4-byte plane pointers read below.
        if(width==0 || outframe.Length < plane_size*bmhd_d || data.Length < 64)
            return false;
        byte[] newframe = new byte[plane_size*bmhd_d];
        int x=0;
        
        // The interleaved offset of plane i1, row yy, byte xx is i1*width + yy*width*depth + xx,
        // gathered here into plane-major order. Example: with width 40 and depth 5, plane 2 row 1
        // byte 3 comes from 80 + 200 + 3 = 283.
        for(int i1=0; i1<bmhd_d; i1++) {
            for(int yy=0; yy<bmhd_h; yy++) {
                for(int xx=0; xx<width; xx++) {
                    newframe[x]=outframe[i1*width+yy*width*bmhd_d+xx];
                    x+=1;
                }
            }
        }

        if(method==5) {
            int pos = 0;
            int[] op_ptr=new int[16];
            for(int i=0; i<op_ptr.Length; i++) {
                // The array starts at zero, so each entry is just the pointer read from bytes pos
                // to pos+3.
                op_ptr[i]+=Utils.swp(data[pos+3],data[pos+2],data[pos+1],data[pos]);
                pos+=4;
            }
            // Pointers beyond the depth are ignored, and a zero pointer means the plane did not
            // change. Each non-zero pointer starts a sequence of op lists, one per byte column
            // from left to right.
            for(int i=0;i<bmhd_d && i<op_ptr.Length; i++) {
                pos=op_ptr[i];
                int start = 0;
                if(pos==0) continue;
                if(pos<0 || pos>=data.Length) return false;

                do {
                    if(pos>=data.Length) return false;
                    // Op count for this column; the write position restarts at row 0 of the
                    // column, and zero ops leave the column as it is.
                    int c=data[pos];
                    pos+=1;
                    x=i*plane_size+start;
                    if(c !=0) {
                        for(int j=0;j<c;j++) {
                            if(pos>=data.Length) return false;
                            // There are three op kinds. 0 followed by a count and a value repeats
                            // the value down the column. A byte with the top bit set copies as
                            // many following bytes as its low 7 bits give. Any other byte skips
                            // that many rows. Example: with ops 0x05, 0x82 0xAA 0xBB, 0x00 0x03
                            // 0x11, the first skips 5 rows, the second writes AA and BB on rows
                            // 5-6, and the third writes 11 on rows 7-9.
                            if(data[pos]==0) {
                                if(pos+2>=data.Length) return false;
                                int count = data[pos+1];
                                for(int k=0;k<count;k++) {
                                    if(x>=newframe.Length) return false;
                                    newframe[x]=data[pos+2];
                                    x+=width;
                                }
                                pos+=3;
                            }
                            else if((data[pos] & 0x80) == 0x80) {
                                int count = data[pos]&0x7f;
                                pos+=1;
                                for(int k=0;k<count;k++) {
                                    if(x>=newframe.Length || pos>=data.Length) return false;
                                    newframe[x]=data[pos];
                                    x+=width;
                                    pos+=1;
                                }
                            }
                            else
                            {
                                int r=data[pos];
                                pos+=1;
                                x+=width*r;
                            }
                        }
                    }
                    // width is non-zero here, so counting start up to it visits every column
                    // exactly once.
                    start++;
                } while(start != width);
            }
            good=true;
        }
        // Writes the plane-major copy back into interleaved order, using the same index formula
        // that gathered it.
        x=0;
        int t=0;
        for(int i=0; i<bmhd_d; i++) {
            t=i*width;
            for(int y=0; y<bmhd_h; y++) {
                for(int xx=0; xx<width; xx++) {
                    outframe[t+y*width*bmhd_d+xx]=newframe[x];
                    x+=1;
                }
            }
        }
        return good;
    }

    /// <summary>
    /// Unpacks a BODY into an interleaved page. Method 0 copies the bytes, method 1 is ByteRun1
    /// run-length decoding, and any other method leaves the page as it was and returns false.
    /// Output stops at the end of the page, so extra data is dropped rather than written past it.
    /// </summary>
    private Boolean decode_body(byte[] frame, byte[] iff_data, int method) {
        Boolean good=false;
        
        int len = frame.Length;
        
        switch(method) {
            case 0:
                Console.WriteLine("Not compressed!");
                Array.Copy(frame,iff_data,Math.Min(frame.Length,iff_data.Length));
                good=true;
                break;
            case 1: 
                Console.WriteLine("Decompressing!");

                int x=0;
                int y=0;
                do {
                    // For the control byte o, 0-127 means copy the next o+1 bytes literally, 128
                    // is a no-op, and 129-255 repeats the next byte 257-o times; for example, 0xFE
                    // gives 3 copies and 0x02 copies 3 bytes.
                    int o=frame[x];
                    x+=1;
                    // A control byte at the very end of the data has no operand, so decoding stops
                    // there.
                    if(x<len) {
                        if(o <= 127) {
                            for(int i=0; i<o+1 && x<len && y<iff_data.Length; i++) {
                                iff_data[y]=frame[x];
                                x+=1;
                                y+=1;
                            }
                        }
                        if(o==128) {
                            Console.WriteLine("No-op byte found! {0} / {1}",x,len);
                            // continue goes to the loop test, so a no-op that is the last byte
                            // also ends decoding.
                            continue;
                        }
                        if(o >= 129) {
                            byte v=frame[x];
                            x+=1;
                            // 255-o+2 is 257-o, so o=129 gives 128 repeats and o=255 gives 2.
                            int wx=255-o+2;
                            for(int i=0; i<wx && y<iff_data.Length; i++) {
                                iff_data[y]=v;
                                y+=1;
                            }
                        }
                    }
                    else {
                        Console.WriteLine("Exit due to size {0} / {1}",x,len);
                        break;
                    }
                } while(x<len);
                Console.WriteLine("Uncompressed bytes {0} should be near ",y);
                good=true;
                break;
            default:
                Console.WriteLine("Unknown compression method so aborting!");
                break;
        }
        return good;
    }
}
