/*
 * Reads a RIFF/AVI file in two passes over the same chunk tree. init walks the headers up to the
 * movi list to check the file, read the video stream's width, height and depth, and reject video
 * codecs other than msvc or dib. run walks those headers again to also read the frame count and
 * rate, then decodes chunks from the movi list into an RGBA buffer. In both passes LIST entries
 * are entered rather than skipped, and other chunks are read or skipped by their size, padded to
 * even length. run relies on init having stored the path and window, and it paces frames against
 * the window's pause and stop flags.
 */
using System;
using System.IO;
using System.Windows;

namespace Melrefen_Viewer_2
{
    public class Avi // Microsoft AVI
    {
        /// <summary>
        /// Width, height and bits per pixel of the video stream, set from its strf chunk in both
        /// passes; they stay 0 until a vids strf chunk is read.
        /// </summary>
        public int bmhd_w, bmhd_h, bmhd_d;
        /// <summary>
        /// Frame count from avih and whole frames per second from the video strh; only run sets
        /// these.
        /// </summary>
        private int bmhd_frames, bmhd_fps;
        public const string bmhd_type = "Microsoft AVI";

        /// <summary>
        /// Path and owning window stored by init for run to use.
        /// </summary>
        string fn;
        MainWindow frame;

        /// <summary>
        /// Returns false for a missing file, a missing RIFF or AVI tag, a chunk size past the end
        /// of the file, a video format under 16 bytes, a video codec other than msvc or dib, or a
        /// frame size that is not positive or too big for one RGBA array.
        /// </summary>
        public bool init(string filename, MainWindow parent)
        {
            bool retVal = true;
            fn = filename;
            frame = parent;

            if (System.IO.File.Exists(fn))
            {
                using System.IO.Stream fs = System.IO.File.OpenRead(fn);

                // The 12-byte RIFF header holds the form tag, a total size and the form type,
                // which must be AVI followed by a space; the size in bytes 4 to 7 is not checked.
                byte[] read_buf = new byte[12];
                fs.ReadExactly(read_buf);
                if ($"{(char)read_buf[0]}{(char)read_buf[1]}{(char)read_buf[2]}{((char)read_buf[3])}" != "RIFF")
                {
					System.Console.WriteLine("This file does not look like an AVI file?");
					return false;
                }
                if ($"{(char)read_buf[8]}{(char)read_buf[9]}{(char)read_buf[10]}{((char)read_buf[11])}"!="AVI ")
                {
					System.Console.WriteLine("This file does not look like an AVI file?");
					return false;
				}

                // Each pass reads one four-byte tag. A LIST consumes only its own 8 header bytes,
                // so the nested hdrl and strl chunks come up in later passes.
                bool Stop = false;
                byte[] tmp = new byte[4];
                int size = 0;
                string tag;
                // Type of the latest strh, so the strf after it knows whether it describes video.
                string stream_type = "";
                           
                do {
                    fs.ReadExactly(tmp);
                    tag = $"{(char)tmp[0]}{(char)tmp[1]}{(char)tmp[2]}{((char)tmp[3])}";

                    if (tag.Equals("LIST"))
                    {
                        byte[] list_header = new byte[8];
                        fs.ReadExactly(list_header, 0, list_header.Length);
                        // The list size is kept only for the zero check below; the list body is
                        // not skipped.
                        size = Utils.swp(list_header[0], list_header[1], list_header[2], list_header[3]);
                        tag = $"{(char)list_header[4]}{(char)list_header[5]}{(char)list_header[6]}{((char)list_header[7])}";
                        switch (tag)
                        {
							case "movi":
                                Console.WriteLine("* Movie List!");
                                Stop = true;
                                break;
                            case "hdrl":
                                Console.WriteLine("* Header List");
                                break;
                            case "strl":
                                Console.WriteLine("* Stream List");
                                break;
                            default:
                                Console.WriteLine("* Unknown List " + tag);
                                break;
                        }
					}
                    else
                    {
                        byte[] read_bytes = new byte[4];
                        fs.ReadExactly(read_bytes);
                        size = Utils.swp(read_bytes[0], read_bytes[1], read_bytes[2], read_bytes[3]);
                        // A size beyond the remaining bytes would make the array allocation or
                        // seek run past the file, so the check ends here.
                        if (size < 0 || size > fs.Length - fs.Position)
                        {
                            System.Console.WriteLine("This file does not look like an AVI file?");
                            fs.Close();
                            return false;
                        }

                        switch (tag)
                        {
                            case "avih":
                                // avih is consumed as 56 bytes here; its frame count is read only
                                // in run.
                                byte[] avih_rdbuf = new byte[56];
                                fs.ReadExactly(avih_rdbuf);
                                break;
                                
                            case "strh":
                                // The first 56 bytes of strh are read and the rest skipped; bytes
                                // 0-3 hold the stream type and 4-7 the codec tag.
                                byte[] rdbuf = new byte[56];
                                fs.ReadExactly(rdbuf);
                                fs.Seek(size - 56, SeekOrigin.Current);

                                stream_type = $"{(char)rdbuf[0]}{(char)rdbuf[1]}{(char)rdbuf[2]}{((char)rdbuf[3])}";

                                string codec = $"{(char)rdbuf[4]}{(char)rdbuf[5]}{(char)rdbuf[6]}{((char)rdbuf[7])}";
                                // Lower-casing lets tags such as MSVC or DIB match the compares.
                                codec = codec.ToLower();
                                // only the video stream's codec matters; an audio stream may sit beside it
                                if (stream_type.Equals("vids") && codec != "msvc" && codec != "dib ")
                                    retVal = false;

                                break;

                            case "strf":
                                Console.WriteLine("+ Stream Format");

                                // A video strf is a bitmap info header, with width at bytes 4-7,
                                // height at 8-11 and bit count at 14-15, so it needs at least 16
                                // bytes.
                                byte[] strf_rdbuf = new byte[size]; //size
                                fs.ReadExactly(strf_rdbuf);
                                if (stream_type.Equals("vids")) // video 
                                {
                                    if (strf_rdbuf.Length < 16)
                                    {
                                        System.Console.WriteLine("This file does not look like an AVI file?");
                                        fs.Close();
                                        return false;
                                    }
                                    bmhd_w = Utils.swp(strf_rdbuf[4], strf_rdbuf[5], strf_rdbuf[6], strf_rdbuf[7]);
                                    bmhd_h = Utils.swp(strf_rdbuf[8], strf_rdbuf[9], strf_rdbuf[10], strf_rdbuf[11]);
                                    bmhd_d = Utils.byte_swap(strf_rdbuf[14], strf_rdbuf[15]);

								    Console.WriteLine("  Size: " + bmhd_w.ToString() + " x " + bmhd_h.ToString() + " x " + bmhd_d.ToString());
							    }
							    else
                                    Console.WriteLine("  Ignoring: " + stream_type);

                                break;

						    case "JUNK":
							    fs.Seek(size, SeekOrigin.Current);
							    break;

						    default:
                                fs.Seek(size, SeekOrigin.Current);
                                break;
					    }
                        // chunks of odd size are padded to an even length
                        fs.Seek(size & 1, SeekOrigin.Current);
                    }

					// A zero size from a list or a chunk ends the walk early.
					if (size == 0) {
                        Console.WriteLine("Panic Exit!");
                        Stop = true;
					}

                } while (!Stop);

				// For example, 640 x 480 needs 640*480*4 = 1,228,800 bytes of RGBA. The product is
				// taken as long so it cannot overflow int before the compare.
				if (bmhd_w <= 0 || bmhd_h <= 0 || (long)bmhd_w * bmhd_h * 4 > Array.MaxLength)
				{
					retVal = false;
				}

                fs.Close();
			}
			else
			{
				retVal = false;
			}

			return retVal;
        }

        /// <summary>
        /// Parses the headers again, publishes them to the window, then plays frames. IO and
        /// invalid-data errors are caught and reset the play button; a missing file only logs.
        /// </summary>
        public void run()
        {
            // Microsoft AVI Video
            Int32Rect bitmap_rect;
            byte[] rgb;
            try
            {
                Console.WriteLine("Started Avi!");

                if (System.IO.File.Exists(fn))
                {
                    using System.IO.Stream fs = System.IO.File.OpenRead(fn);

                    bool Stop = false;
                    int size;
                    byte[] tmp = new byte[4];
                    byte[] buf;
                    string tag;
                    string codec = "";
                    string stream_type = "";

                    // move along the header
                    fs.Seek(12, SeekOrigin.Current);

                    do
                    {

                        fs.ReadExactly(tmp);
                        tag = $"{(char)tmp[0]}{(char)tmp[1]}{(char)tmp[2]}{((char)tmp[3])}";

                        Console.WriteLine(tag);

                        if (tag.Equals("LIST"))
                        {
                            buf = new byte[8];
                            fs.ReadExactly(buf);
                            size = Utils.swp(buf[0], buf[1], buf[2], buf[3]);
                            tag = $"{(char)buf[4]}{(char)buf[5]}{(char)buf[6]}{((char)buf[7])}";
                            Console.WriteLine("List : " + tag);
                            switch (tag)
                            {
                                case "movi":
                                    Console.WriteLine("Movie List!");
                                    Stop = true;
                                    break;
                                case "hdrl":
                                    Console.WriteLine("Header List");
                                    break;
                                case "strl":
                                    Console.WriteLine("Stream List");
                                    break;
                                default:
                                    Console.WriteLine("Unknown List " + tag);
                                    break;
                            }
                        }
                        else
                        {
                            buf = new byte[4];
                            fs.ReadExactly(buf);
                            size = Utils.swp(buf[0], buf[1], buf[2], buf[3]);
                            // Unlike in init, a bad size here throws and lands in the catch at the
                            // end.
                            if (size < 0 || size > fs.Length - fs.Position)
                                throw new InvalidDataException("Invalid chunk size: " + tag);

                            switch (tag)
                            {
                                case "avih":
                                    Console.WriteLine("+ Avi Header");
                                    byte[] avih_rdbuf = new byte[56];
                                    fs.ReadExactly(avih_rdbuf);
                                    // The frame count sits at bytes 16-19 of avih and bounds the
                                    // frame loop below.
                                    bmhd_frames = Utils.swp(avih_rdbuf[16], avih_rdbuf[17], avih_rdbuf[18], avih_rdbuf[19]);
                                    Console.WriteLine("  Frames: " + bmhd_frames.ToString());
                                    break;

                                case "strh":
                                    Console.WriteLine("+ Stream Header");

                                    byte[] rdbuf = new byte[56];
                                    fs.ReadExactly(rdbuf);
                                    fs.Seek(size - 56, SeekOrigin.Current);
                                    stream_type = $"{(char)rdbuf[0]}{(char)rdbuf[1]}{(char)rdbuf[2]}{((char)rdbuf[3])}";

                                    if (stream_type.Equals("vids"))
                                    {
                                        // The codec is taken only from a vids stream, so an audio
                                        // strh does not overwrite it.
                                        codec = $"{(char)rdbuf[4]}{(char)rdbuf[5]}{(char)rdbuf[6]}{((char)rdbuf[7])}";
                                        codec = codec.ToLower();
										Console.WriteLine("  Format: [" + codec + "]");

										// Rate over scale gives frames per second: 15/1 gives 15,
										// and 30000/1001 gives 29 by integer division. Math.Max
										// stops a zero scale from dividing by zero.
										int scale = Utils.swp(rdbuf[20], rdbuf[21], rdbuf[22], rdbuf[23]);
										int rate = Utils.swp(rdbuf[24], rdbuf[25], rdbuf[26], rdbuf[27]);
                                        bmhd_fps = rate / Math.Max(scale, 1);
                                        Console.WriteLine("  Rate: " + rate.ToString() + " / " + scale.ToString() + " [" + bmhd_fps.ToString() + "]");
									}
									else
                                        Console.WriteLine("  Ignoring: " + stream_type);


                                    break;
                                case "strf":
                                    Console.WriteLine("+ Stream Format");

                                    byte[] strf_rdbuf = new byte[size]; //size
                                    fs.ReadExactly(strf_rdbuf);
                                    if (stream_type.Equals("vids")) // video 
                                    {
										if (strf_rdbuf.Length < 16)
											throw new InvalidDataException("Invalid stream format size");
										bmhd_w = Utils.swp(strf_rdbuf[4], strf_rdbuf[5], strf_rdbuf[6], strf_rdbuf[7]);
										bmhd_h = Utils.swp(strf_rdbuf[8], strf_rdbuf[9], strf_rdbuf[10], strf_rdbuf[11]);
										bmhd_d = Utils.byte_swap(strf_rdbuf[14], strf_rdbuf[15]);

										Console.WriteLine("  Size: " + bmhd_w.ToString() + " x " + bmhd_h.ToString() + " x " + bmhd_d.ToString());
									}
                                    else
                                        Console.WriteLine("  Ignoring: " + stream_type);


									break;
								case "JUNK":
									Console.WriteLine("+ Junk");

									fs.Seek(size, SeekOrigin.Current);
									break;
								default:
									Console.WriteLine("+ Unknown "+tag+" Size:"+size.ToString());
									fs.Seek(size, SeekOrigin.Current);
									break;
							}
							// chunks of odd size are padded to an even length
							fs.Seek(size & 1, SeekOrigin.Current);

						}

						if (size == 0) {
                            Console.WriteLine("Panic Exit!");
                            Stop = true;
						}
                    } while (!Stop);

					frame.info_w = bmhd_w;
					frame.info_h = bmhd_h;
					frame.info_d = bmhd_d;
					frame.info_type = bmhd_type;
					frame.info_comp = codec;
					frame.info_frames = bmhd_frames;
					frame.info_fps = bmhd_fps;

					// sel picks the decoder: 0 for dib at 24 bits, 1 for msvc at 16 bits. Any
					// other mix plays nothing, but the play button is still reset.
					int sel = -1;
                    if (codec.Equals("dib ")&&bmhd_d==24)
                        sel = 0;

                    if (codec.Equals("msvc")&&bmhd_d==16)
						sel = 1;

                    if (sel == -1)
                    {
						Console.WriteLine("Unsupported compression or depth!");
					}
					else
					{
						byte[] frame_header = new byte[8];
						// Buf is reallocated only when a chunk's size differs from the last one,
						// so same-size frames reuse one array.
						byte[] Buf = new byte[1];

						// One Msvc instance and one int per pixel in msvc_buf serve every frame.
						Msvc msvc = new Msvc();
						msvc.direct_init(bmhd_w, bmhd_h);

						// rgb holds 4 bytes per pixel, which matches the bmhd_w * 4 stride passed
						// to WritePixels.
						rgb = new byte[bmhd_w * bmhd_h * 4];
						bitmap_rect = new Int32Rect(0, 0, bmhd_w, bmhd_h);
						int cnt;
						int[] msvc_buf = new int[bmhd_w * bmhd_h];

						// The header walk stops just after the movi list type, so the first header
						// read here is the first chunk inside movi.
						for (int n = 0; n < bmhd_frames; n++)
						{
							// A chunk header is a four-byte id such as 00dc or 01wb, followed by a
							// size. Byte 2 of the id tells video chunks from the rest.
							fs.ReadExactly(frame_header);
							size = Utils.swp(frame_header[4], frame_header[5], frame_header[6], frame_header[7]);
							if (size > fs.Length - fs.Position)
								throw new InvalidDataException("Invalid frame size");
							if (frame_header[2] != 'd')
							{
								// audio and other chunks between the video frames are passed over
								fs.Seek(size + (size & 1), SeekOrigin.Current);
								// Undoing the increment means skipped chunks do not count toward
								// bmhd_frames.
								n--;
								continue;
							}

							// A zero-size chunk draws nothing, so the last picture stays for
							// another frame period.
							if (size>0) // not sure if every frame has a chunk
							{ 
								if (size!=Buf.Length)
								{
									Buf = new byte[size];
								}
								fs.ReadExactly(Buf);
								// This skips the pad byte after odd-sized chunks, as in the header
								// walk.
								fs.Seek(size & 1, SeekOrigin.Current);

								int j = 0;
								cnt = 0; // just to be safe

								switch (sel) {
									case 0: // dib
										// each row is padded to a multiple of four bytes
										int stride = (bmhd_w * 3 + 3) & ~3;
										// For example, width 10 gives 30 bytes, rounded up to a
										// stride of 32. A chunk shorter than stride times height
										// leaves rgb as the last frame left it.
										if (Buf.Length < (long)stride * bmhd_h)
											break;
										for (int y = 0;y<bmhd_h;y++)
										{
											// DIB rows are stored bottom-up, so screen row y reads
											// stored row h-1-y. The three bytes of each pixel are
											// copied in order and alpha is set to 255.
											cnt = (bmhd_h-1-y)*stride; 

											for (int x=0;x<bmhd_w;x++)
											{
												rgb[j] = Buf[cnt];
                                                rgb[j+1] = Buf[cnt+1];
                                                rgb[j+2] = Buf[cnt+2];
												rgb[j+3] = 255;
                                                cnt += 3;
                                                j += 4;
                                            }
					                    }
										break;
									case 1: // msvc
										msvc.decode_msvc(Buf, msvc_buf, bmhd_w, bmhd_h);

										j = 0;
										foreach (int vs in msvc_buf)
										{
											// Each decoded int is split into alpha, red, green and
											// blue from high byte to low, then written as b, g, r,
											// a.
											byte a = (byte)(((vs & 0xFF000000) >> 24) & (0xff));
											byte r = (byte)((vs & 0x00FF0000) >> 16);
											byte g = (byte)((vs & 0x0000FF00) >> 8);
											byte b = (byte)(vs & 0x000000FF);

											rgb[j] = b;      
											rgb[j + 1] = g;
											rgb[j + 2] = r;
											rgb[j + 3] = a;
											j += 4;
										}
										break;
								}

								// each frame hands on its own copy, as the next decode rewrites rgb
								byte[] shown = (byte[])rgb.Clone();
								// BeginInvoke queues the bitmap write on the window's thread and
								// returns at once, so decoding goes on while the window draws.
								frame.Dispatcher.BeginInvoke(() =>
								{
									frame.bm.Lock();
									frame.bm.WritePixels(bitmap_rect, shown, bmhd_w * 4, 0);
									frame.bm.Unlock();
									frame.bimage.Source = frame.bm;
								});
							}

							do
							{
                                // One frame period, for example 66 ms at 15 fps. While paused,
                                // this step repeats until the window unpauses or stops.
                                System.Threading.Thread.Sleep(1000 / Math.Max(bmhd_fps, 1));
                                if (frame.stop_playback)
                                {
									Console.WriteLine("Stopping AVI Playback...");
									break;
								}
                            } while (frame.pause_playback);

							// The break above leaves only the wait loop, so the stop flag is
							// checked again to leave the frame loop.
							if (frame.stop_playback)
                            {
								break;
							}
						}
					}

					frame.set_play_button();

					Console.WriteLine("Finished Avi!");
                    fs.Close();
                }
                else
                {
                    Console.WriteLine("AVI : File does not exist?!");
                }
            }
            catch(Exception e) when (e is IOException || e is InvalidDataException)
            {
                // Truncated chunks from ReadExactly and bad sizes both end playback here.
                Console.WriteLine("AVI : Problem loading the file!");
                Console.WriteLine(e);
                frame.set_play_button();
            }

        }


    }
}
