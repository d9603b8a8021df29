/*
 * Reads an AVI file's RIFF chunks to learn its frame count, rate, size, depth and video codec,
 * then plays uncompressed 24-bit or msvc 16-bit frames into a View. init scans the header chunks
 * up to the movi list and reports whether the file looks playable; it also stores the file name
 * and View, so it must be called before run. run rescans the same headers from the start, copies
 * the results into the View's info fields, then walks the movi chunks, decoding each video frame
 * into an int array that is copied into one reused Bitmap and handed to the View. Between frames
 * run sleeps and polls the View's pause and stop flags.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public class Avi
{
	/// <summary>
	/// Reported to the View as the container type; nothing changes it.
	/// </summary>
	private string bmhd_type = "Microsoft AVI";
	/// <summary>
	/// Total frame count from the avih chunk; only run sets it, so it stays 0 after init alone.
	/// </summary>
	private int bmhd_frames = 0;
	/// <summary>
	/// Frames per second, derived in run from the video stream header's rate and scale.
	/// </summary>
	private int bmhd_fps;
	/// <summary>
	/// Width, height and bit depth come from the video stream's strf chunk; init and run both fill
	/// them.
	/// </summary>
	public int bmhd_w = 0;
	public int bmhd_h = 0;
	public int bmhd_d = 0;

	private string fn;
	View frame;

	/// <summary>
	/// True when a declared chunk size is non-negative and no larger than the bytes left after the
	/// current position, so a size read from the file can size a buffer or a seek. Example: in a
	/// 1000-byte stream at position 990, 10 passes and 11 fails.
	/// </summary>
	private static bool chunk_fits(System.IO.Stream s, int size)
	{
		return (size >= 0) && (size <= s.Length - s.Position);
	}
	
	/// <summary>
	/// Returns false when the file is missing, a chunk size overruns the file, a video stream uses
	/// a codec other than msvc or dib, or the width or height is not positive. Depth is not checked
	/// here; run decides that.
	/// </summary>
	public bool init(string filename, View parent)
	{
		bool ok = true;
		fn = filename;
		frame = parent;
		
		if (System.IO.File.Exists(fn))
		{
			using System.IO.Stream f1 = System.IO.File.OpenRead(fn);

			bool mov = false;
			string chunk;
			string compress = "";
			byte[] chunk_id = new byte[4];
			int size = 0;
			
			//skip RIFF
			f1.Seek(12, System.IO.SeekOrigin.Current);
			
			// Type of the last stream header read, such as vids; each strf is judged against it
			// because it follows its own strh.
			string stream = "";
			
			// LIST headers are entered, not skipped: only their 12-byte header is consumed, so the
			// next pass reads the first child chunk. The loop ends at the movi list, leaving the
			// stream at its first child, or when a size of zero is seen.
			do
			{
				//first 4 bytes are the chunk identifier
				f1.ReadExactly(chunk_id);
				chunk = (""+(char)chunk_id[0]+(char)chunk_id[1]+(char)chunk_id[2]+(char)chunk_id[3]);
				
				if(chunk.Equals("LIST"))
				{
					//read next 8 bytes
					byte []header = new byte[8];
					f1.ReadExactly(header);
					size = Utils.swp(header[0], header[1], header[2], header[3]);
					chunk = (""+(char)header[4]+(char)header[5]+(char)header[6]+(char)header[7]);
					switch(chunk)
					{
						case "movi":
							Console.WriteLine("* Movie List!");
							mov = true;
							break;
						case "hdrl":
							Console.WriteLine("* Header List");
							break;
						case "strl":
							Console.WriteLine("* Stream List");
							break;
						default:
							Console.WriteLine("* Unknown List "+chunk);
							break;
					}
				}
				else
				{
					byte []header = new byte[4];
					f1.ReadExactly(header);					
					size = Utils.swp(header[0], header[1], header[2], header[3]);
					// A size that runs past the end of the file stops the scan with a failing
					// result.
					if(!chunk_fits(f1, size))
					{
						Console.WriteLine("Bad chunk size!");
						ok = false;
						break;
					}

					switch(chunk)
					{
						case "avih":
							byte []head = new byte[56];
							f1.ReadExactly(head);
							break;
						case "strh":
							byte []strm = new byte[56];
							f1.ReadExactly(strm);
							// Only the first 56 bytes are used; the rest of the chunk is skipped
							// so the next read lands on the following chunk.
							f1.Seek(size-56, System.IO.SeekOrigin.Current);
							
							// Bytes 0-3 are the stream type and 4-7 the codec code; lower-casing
							// lets upper-case codes match too.
							stream = (""+(char)strm[0]+(char)strm[1]+(char)strm[2]+(char)strm[3]);
							compress = (""+(char)strm[4]+(char)strm[5]+(char)strm[6]+(char)strm[7]);
							compress = compress.ToLower();
							// only the video stream's codec matters; an audio stream may sit beside it
							if((stream.Equals("vids"))&&(compress!="msvc")&&(compress!="dib "))
							{
								ok = false;
							}
							break;						
						case "strf":
							Console.WriteLine("+ Stream Format");
							byte []strf = new byte[size];
							f1.ReadExactly(strf);
							
							// A video strf starts like a bitmap info header: width at offset 4,
							// height at 8, bit count at 14. Shorter chunks set no dimensions.
							if((stream.Equals("vids"))&&(strf.Length>=16))
							{
								bmhd_w = Utils.swp(strf[4], strf[5], strf[6], strf[7]);
								bmhd_h = Utils.swp(strf[8], strf[9], strf[10], strf[11]);
								bmhd_d = Utils.byte_swap(strf[14], strf[15]);
								Console.WriteLine("  Size: "+bmhd_w.ToString()+" x "+bmhd_h.ToString()+" x "+bmhd_d.ToString());
							}
							else
							{
								Console.WriteLine("  Ignoring: "+stream);
							}
							break;
							
						case "JUNK":
							f1.Seek(size, System.IO.SeekOrigin.Current);
							break;
							
						default:
							f1.Seek(size, System.IO.SeekOrigin.Current);
							break;
					}
					// chunks of odd size are padded to an even length
					f1.Seek(size&1, System.IO.SeekOrigin.Current);
				}
				// A zero size, from a LIST or any other chunk, ends the scan as if the movie list
				// had been reached.
				if(size==0)
				{
					Console.WriteLine("Panic Exit!");
					mov = true;
				}
			}while(mov==false);
			
			// Without a positive width and height no frame buffer can be sized, so the file is
			// rejected.
			if((bmhd_w<=0)||(bmhd_h<=0))
			{
				ok=false;
			}

			f1.Close();

		}
		else
		{
			ok = false;
		}
		return ok;
	}
	
	/// <summary>
	/// Plays on the caller's thread, blocking until every frame has been shown, playback is stopped
	/// or an I/O error occurs; in each of those cases set_play_button is called on the View.
	/// </summary>
	public void run()
	{
		try
		{
			Console.WriteLine("Started Avi!");
			
			if(System.IO.File.Exists(fn))
			{
				using System.IO.Stream f1 = System.IO.File.OpenRead(fn);

				bool mov = false;
				string chunk;
				string compress = "";
				byte[] chunk_id = new byte[4];
				int size = 0;
				
				//skip RIFF
				f1.Seek(12, System.IO.SeekOrigin.Current);
				
				string stream = "";
				
				do
				{
					//first 4 bytes are the chunk identifier
					f1.ReadExactly(chunk_id);
					chunk = (""+(char)chunk_id[0]+(char)chunk_id[1]+(char)chunk_id[2]+(char)chunk_id[3]);
					Console.WriteLine(chunk);
					if(chunk.Equals("LIST"))
					{
						//read next 8 bytes
						byte []header = new byte[8];
						f1.ReadExactly(header);
						size = Utils.swp(header[0], header[1], header[2], header[3]);
						chunk = (""+(char)header[4]+(char)header[5]+(char)header[6]+(char)header[7]);
						Console.WriteLine("List : "+chunk);

						switch(chunk)
						{
							case "movi":
								Console.WriteLine("Movie List!");
								mov = true;
								break;
							case "hdrl":
								Console.WriteLine("Header List");
								break;
							case "strl":
								Console.WriteLine("Stream List");
								break;
							default:
								Console.WriteLine("Unknown List "+chunk);
								break;
						}
					}
					else
					{
						byte []header = new byte[4];
						f1.ReadExactly(header);

						size = Utils.swp(header[0], header[1], header[2], header[3]);
						
						if(!chunk_fits(f1, size))
						{
							Console.WriteLine("Bad chunk size!");
							// Zeroing the frame count makes the frame loop below do nothing.
							bmhd_frames = 0;
							break;
						}

						switch(chunk)
						{
							case "avih":
								Console.WriteLine("+ Avi Header");
								byte []head = new byte[56];
								f1.ReadExactly(head);
								
								// Offset 16 of the main AVI header holds the total frame count.
								bmhd_frames = Utils.swp(head[16], head[17], head[18], head[19]);
								Console.WriteLine("  Frames: "+bmhd_frames.ToString());

								break;
							case "strh":
								Console.WriteLine("+ Stream Header");
								byte []strm = new byte[56];
								f1.ReadExactly(strm);
								f1.Seek(size-56, System.IO.SeekOrigin.Current);
								
								stream = (""+(char)strm[0]+(char)strm[1]+(char)strm[2]+(char)strm[3]);
								if(stream.Equals("vids"))
								{
									compress = (""+(char)strm[4]+(char)strm[5]+(char)strm[6]+(char)strm[7]);
									compress = compress.ToLower();

									Console.WriteLine("  Format: ["+compress+"]");
									
									// Rate divided by scale gives frames per second, truncated; a
									// zero scale counts as 1. Example: rate 30000, scale 1001
									// gives 29.
									int scale = Utils.swp(strm[20], strm[21], strm[22], strm[23]);
									int rate = Utils.swp(strm[24], strm[25], strm[26], strm[27]);
									
									bmhd_fps = rate/Math.Max(scale,1);
									Console.WriteLine("  Rate: "+rate.ToString()+" / "+scale.ToString()+" ["+bmhd_fps.ToString()+"]");
								}
								else
								{
									Console.WriteLine("  Ignoring: "+stream);
								}
								break;
							
							case "strf":
								Console.WriteLine("+ Stream Format");
								byte []strf = new byte[size];
								f1.ReadExactly(strf);
								
								if((stream.Equals("vids"))&&(strf.Length>=16))
								{
									bmhd_w = Utils.swp(strf[4], strf[5], strf[6], strf[7]);
									bmhd_h = Utils.swp(strf[8], strf[9], strf[10], strf[11]);
									bmhd_d = Utils.byte_swap(strf[14], strf[15]);
									Console.WriteLine("  Size: "+bmhd_w.ToString()+" x "+bmhd_h.ToString()+" x "+bmhd_d.ToString());
								}
								else
								{
									Console.WriteLine("  Ignoring: "+stream);
								}
								break;
							
							case "JUNK":
								Console.WriteLine("+ Junk");
								f1.Seek(size, System.IO.SeekOrigin.Current);
								break;
								
							default:
								Console.WriteLine("+ Unknown "+chunk+" Size:"+size.ToString());
								f1.Seek(size, System.IO.SeekOrigin.Current);
								break;
						}
						// chunks of odd size are padded to an even length
						f1.Seek(size&1, System.IO.SeekOrigin.Current);
					}
					
					if(size==0)
					{
						Console.WriteLine("Panic Exit!");
						mov = true;
					}
				}
				while(mov==false);

				
				// The info fields get whatever was parsed, even when the format then proves
				// unplayable.
				frame.info_w = bmhd_w;
				frame.info_h = bmhd_h;
				frame.info_d = bmhd_d;
				frame.info_type = bmhd_type;
				frame.info_comp = compress;
				frame.info_frames = bmhd_frames;
				frame.info_fps = bmhd_fps;
				
				//ok, we have the dimensions, we should be able to play it!
				
				int compression_type;
				
				// Only two codec and depth pairs play: dib at 24 bits (0) and msvc at 16 bits (1);
				// anything else goes straight to resetting the play button.
				compression_type = -1;
				if((compress.Equals("dib "))&&(bmhd_d == 24))
					compression_type = 0;
				
				if((compress.Equals("msvc"))&&(bmhd_d == 16))
					compression_type = 1;
				
				if(compression_type == -1)
				{
					Console.WriteLine("Unsupported compression or depth!");
				}
				else
				{
					byte []frame_header = new byte[8];
					byte []pack = new byte[1];
					Msvc msvc = new Msvc();
					
					msvc.direct_init(bmhd_w, bmhd_h);
					// One 32-bit ARGB value per pixel in top-down row order, the layout of a
					// default 32-bit Bitmap, so a whole frame is copied in one block.
					int[]pixels = new int[bmhd_w*bmhd_h];
					
					Bitmap finalbmp = new Bitmap(bmhd_w, bmhd_h);
					Rectangle rect = new Rectangle(0, 0, finalbmp.Width, finalbmp.Height);
										
					// Only video chunks advance i, so bmhd_frames counts video frames, not every
					// movi chunk.
					for(int i=0; i<bmhd_frames; i++)
					{
						//read 8 bytes
						//first 4 bytes are chunk identifier
						//next 4 bytes are size of the frame
						f1.ReadExactly(frame_header);
						// Bytes 0-3 of the frame header are the chunk id and bytes 4-7 its size.
						size = Utils.swp(frame_header[4], frame_header[5], frame_header[6], frame_header[7]);
						if(!chunk_fits(f1, size))
						{
							Console.WriteLine("AVI : Bad frame size!");
							break;
						}
						// The third id character separates video data such as 00dc or 00db from
						// other chunks such as 01wb audio.
						if(frame_header[2]!='d')
						{
							// audio and other chunks between the video frames are passed over
							f1.Seek(size+(size&1), System.IO.SeekOrigin.Current);
							i--;
							continue;
						}
						// A zero-sized video chunk redraws nothing, so the previous picture stays
						// up, yet the frame delay still applies.
						if(size > 0)
						{
							// The buffer is reallocated only when the size changes, since
							// ReadExactly fills the whole array.
							if(size!=pack.Length)
							{
								pack = new byte[size];
							}
							
							f1.ReadExactly(pack);
							f1.Seek(size&1, System.IO.SeekOrigin.Current);
													
							int ctx=0;
							int cty=0;
							switch(compression_type)
							{
								case 0:
									// each row is padded to a multiple of four bytes
									int stride = (bmhd_w*3+3)&~3;
									// Stride example: width 5 needs 15 bytes per row, rounded up
									// to 16. A chunk too short for every row leaves the previous
									// frame's pixels.
									if(pack.Length < (long)stride*bmhd_h)
										break;
									for(int d=0; d<bmhd_h; d++)
									{
										// Rows are stored bottom-up, so output row d reads stored
										// row h-1-d; each pixel is three bytes in blue, green, red
										// order, made opaque by adding 0xFF000000 (-16777216).
										cty = ((bmhd_h-1)-d)*stride;
										for(int s=0; s<bmhd_w; s++)
										{
											pixels[ctx]=-16777216+(pack[cty+2]<<16) + (pack[cty+1]<<8) + (pack[cty]);
											cty+=3;
											ctx++;
										}
									}
									break;
								case 1:
									msvc.decode_msvc(pack, pixels, bmhd_w, bmhd_h);
									break;
							}
						
							//set video frame.
							BitmapData bd = finalbmp.LockBits(rect, ImageLockMode.ReadWrite, finalbmp.PixelFormat);
							IntPtr whereto = bd.Scan0;
							System.Runtime.InteropServices.Marshal.Copy(pixels, 0, whereto, pixels.Length);
							finalbmp.UnlockBits(bd);
							frame.show_frame(finalbmp);
						}
						
						//handle delay here. test for pause here also.
						do{
							// The delay is 1000/fps milliseconds with fps floored at 1, 66 ms at
							// 15 fps. While paused the sleep repeats; stop is checked after each
							// sleep and ends both this loop and the frame loop.
							Thread.Sleep(1000/Math.Max(bmhd_fps,1));	
							if(frame.stop_playback==true)
							{
								Console.WriteLine("Stopping AVI Playback...");
								break;
							}
						}while(frame.pause_playback==true);
						if(frame.stop_playback==true){break;}	
					}//frames
				}//unsupported compression
				
				frame.set_play_button();
				Console.WriteLine("Finished Avi!");
				f1.Close();
			}
			else
			{
				Console.WriteLine("AVI : File does not exist?!");
			}
		}
		catch(System.IO.IOException e)
		{
			// ReadExactly throws EndOfStreamException, an IOException, on a truncated file, so a
			// short file ends here and the play button is still reset.
			Console.WriteLine("AVI : Problem loading the file!");
			Console.WriteLine(e);
			frame.set_play_button();
		}
	}
}
