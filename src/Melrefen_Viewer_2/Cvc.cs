/*
 * Plays a cyvd video file. init checks the 12-byte file header and the 18-byte vido header and
 * reads the size, frame count and rate. run reopens the file, skips those 30 bytes and reads
 * frames in sequence, each with a 6-byte header and a payload. Payload types 0 to 3 fill a packed
 * buffer by copying or through Cvd1 decoders, and cv.cydraw turns it into cv.rgb. The pixels then
 * go to the window's bitmap on its dispatcher, paced by the rate and the window's pause and stop
 * flags.
 */
using System;
using System.IO;
using System.Windows;

namespace Melrefen_Viewer_2
{
    public class Cvc // Melrefen Video
    {
        // info
        public bool has_stopped;

        public int bmhd_w, bmhd_h;
        public const int bmhd_d = 2; // aka 16-bit, R6G6B6
        private int bmhd_frames, bmhd_fps;

        public const string bmhd_type = "Melrefen Video";
        public const string bmhd_comp = "CVD1"; // compression type

        string fn;
        MainWindow frame;

        /// <summary>
        /// Returns false for a missing file, a wrong cyvd or vido tag, or a zero width or height;
        /// the header fields are set before that last check.
        /// </summary>
        public bool init(string filename, MainWindow parent)
        {
            bool retVal = true;
            fn = filename;
            frame = parent;

            if (System.IO.File.Exists(fn))
            {
                using (System.IO.Stream fs = System.IO.File.OpenRead(fn))
                {
                    byte[] read_buf = new byte[12];
                    fs.ReadExactly(read_buf);
                    if ($"{(char)read_buf[0]}{(char)read_buf[1]}{(char)read_buf[2]}{((char)read_buf[3])}" == "cyvd")
                    {
                        Console.WriteLine("Melrefen Video File");
                    }
                    else
                    {
                        Console.WriteLine("Not a Melrefen Video! Error #1");
                        retVal = false;
                        return retVal;
                    }

                    // In the vido header the tag is at bytes 0-3, width at 4-5, height at 6-7,
                    // frame count at 8-11 and fps at 12-13. The bytes go to Utils in reverse
                    // order, unlike the AVI reads.
                    byte[] vido_header = new byte[18];
                    fs.ReadExactly(vido_header);
                    if ($"{(char)vido_header[0]}{(char)vido_header[1]}{(char)vido_header[2]}{((char)vido_header[3])}" == "vido")
                    {
                        Console.WriteLine("Melrefen Video Header");
                    }
                    else
                    {
                        Console.WriteLine("Not a Melrefen Video! Error #2");
                        retVal = false;
                        return retVal;
                    }

                    bmhd_w = Utils.byte_swap(vido_header[5], vido_header[4]);
                    bmhd_h = Utils.byte_swap(vido_header[7], vido_header[6]); // big endian
                    bmhd_frames = Utils.swp(vido_header[11], vido_header[10], vido_header[9], vido_header[8]);
                    bmhd_fps = Utils.byte_swap(vido_header[13], vido_header[12]);

                    Console.WriteLine("*Res: " + bmhd_w.ToString() + " x " + bmhd_h.ToString());
                    Console.WriteLine("*Frames: " + bmhd_frames.ToString() + " @ " + bmhd_fps.ToString() + " fps");


                    // A zero fps still passes here; run replaces it with 7.
                    if (bmhd_w == 0 || bmhd_h == 0)
                    {
                        retVal = false;
                    }
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        public void run()
        {
            // Melrefen Video
            Int32Rect bitmap_rect;
            byte[] rgb;
            if (System.IO.File.Exists(fn))
            {
                try
                {
                using (System.IO.Stream fs = System.IO.File.OpenRead(fn))
                {
                    // The headers are read only to move past them; their values come from init.
                    byte[] header = new byte[12];
                    fs.ReadExactly(header);
                    byte[] vido_header = new byte[18];
                    fs.ReadExactly(vido_header);

                    // At 7 fps each frame waits 1000 / 7 = 142 ms.
                    if (bmhd_fps == 0)
                    {
                        bmhd_fps = 7; // default
                        Console.WriteLine("FPS forced : " + bmhd_fps.ToString());
                    }

                    frame.info_w = bmhd_w;
                    frame.info_h = bmhd_h;
                    frame.info_d = bmhd_d;
                    frame.info_type = bmhd_type;
                    frame.info_comp = bmhd_comp;
                    frame.info_frames = bmhd_frames;
                    frame.info_fps = bmhd_fps;

                    Cvd1 cv = new Cvd1();
                    cv.direct_init(bmhd_w, bmhd_h);

                    // One byte per four pixels of width per row, so 320 x 200 gives 16,000 bytes.
                    // The buffer is not cleared between frames, so each decoder starts from what
                    // the previous frame left.
                    byte[] tmp = new byte[bmhd_w / 4 * bmhd_h];

                    byte[] frame_header = new byte[6];

                    bitmap_rect = new Int32Rect(0, 0, bmhd_w, bmhd_h);
                    rgb = new byte[bmhd_w * bmhd_h * 4];
                    for (int n = 0; n < bmhd_frames; n++)
                    {
                        fs.ReadExactly(frame_header);
                        // index is read but not used further.
                        int index = Utils.byte_swap(frame_header[1], frame_header[0]); // this doesn't seem to be the size, but the index
                        int len = Utils.byte_swap(frame_header[3], frame_header[2]);
                        int type = Utils.byte_swap(frame_header[5], frame_header[4]);

                        Console.WriteLine("Frame #: " + len.ToString() + " bytes");

                        byte[] Buf = new byte[len];
                        fs.ReadExactly(Buf);

                        // Types outside 0-3 skip both decoding and drawing, so cv.rgb keeps the
                        // last picture.
                        if (type >= 0 && type <= 3)
                        {
                            switch (type)
                            {
                                case 0:
                                    Console.WriteLine("Type: 0. Uncompressed");

                                    // A payload shorter than tmp leaves the rest of tmp from the
                                    // previous frame; a longer one is cut off.
                                    Array.Copy(Buf, tmp, Math.Min(Buf.Length, tmp.Length));

                                    break;

                                case 1:
                                    Console.WriteLine("Type: 1. RLE");

                                    cv.rle_cv1(Buf, tmp);
                                    break;

                                case 2:
                                    Console.WriteLine("Type: 2. Delta");
                                    cv.dec1_cv1(Buf, tmp);
                                    break;

                                case 3:
                                    Console.WriteLine("Type: 3. Delta II");
                                    cv.dec2_cv1(Buf, tmp);
                                    break;
                            }

                            cv.cydraw(tmp);
                        }

                        // cv.rgb is copied whole into rgb, so it must not be longer than width *
                        // height * 4.
                        Array.Copy(cv.rgb, rgb, cv.rgb.Length);


                        // Stop is checked before showing, so the frame just decoded is dropped.
                        if (frame.stop_playback)
                        {
                            break;
                        }

                        Console.Write("A");
                        // Errors from queuing the draw are logged and playback goes on.
                        try
                        {
                            // each frame hands on its own copy, as the next decode rewrites rgb
                            byte[] shown = (byte[])rgb.Clone();
                            frame.Dispatcher.BeginInvoke(() =>
                            {
                                frame.bm.Lock();
                                frame.bm.WritePixels(bitmap_rect, shown, bmhd_w * 4, 0);
                                frame.bm.Unlock();

                                frame.bimage.Source = frame.bm;
                            });
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Caught {0}", e);
                        }
                        Console.Write("B");

						do
                        {
                            // No guard is needed here because bmhd_fps was forced above zero.
                            System.Threading.Thread.Sleep(1000 / bmhd_fps);
                            if (frame.stop_playback)
                            {
                                Console.WriteLine("Stopping CVC Playback...");
                                break;
                            }
                        } while (frame.pause_playback);
						Console.WriteLine("C");

						if (frame.stop_playback)
						{
							break;
						}
					}

                    // Reached after the last frame or a stop, so the window's play control is
                    // reset.
                    frame.set_play_button();

                    Console.WriteLine("Finished CVC Playback!");

                }
                }
                catch (IOException e)
                {
                    // a file shorter than its header says ends playback here
                    Console.WriteLine("CVC : Problem loading the file!");
                    // Only IOException is caught; other errors leave run without resetting the
                    // play button.
                    Console.WriteLine(e);
                    frame.set_play_button();
                }

            }
        }
    }
}
