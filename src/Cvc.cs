/*
 * Plays a video file with a cyvd header through the Cvd1 decoder into a View. init reads the
 * 12-byte file header and 18-byte vido header, stores size, frame count and rate, and keeps the
 * file name and View for run. run reopens the file, skips those 30 bytes, then for each frame
 * reads a 6-byte header and its payload, unpacks it into a two-bit-per-pixel buffer kept across
 * frames, and has Cvd1 expand that into ARGB pixels shown through one reused Bitmap.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public class Cvc
{
	public const string bmhd_type = "Melrefen Video";
	public const string bmhd_comp = "CVD1";
	/// <summary>
	/// Bits per pixel, reported to the View; frames pack four pixels per byte.
	/// </summary>
	private const int bmhd_d = 2;
	private string fn;
	View frame;
	
	public int bmhd_w = 0;
	public int bmhd_h = 0;
	private int bmhd_frames,bmhd_fps;
	public bool has_stopped;
	
	public bool init(string filename, View parent)
	{
		bool ok = true;
		fn = filename;
		frame = parent;
		
		if(System.IO.File.Exists(fn))
		{
			using (System.IO.Stream sr = System.IO.File.OpenRead(fn))
			{
				byte []header = new byte[12];
				sr.ReadExactly(header);
				
				String id = ""+(char)header[0]+(char)header[1]+(char)header[2]+(char)header[3];
				if(id=="cyvd")
				{
					Console.WriteLine("Melrefen Video File");
				}
				else
				{
					Console.WriteLine("Not a Melrefen Video! Error #1");
					return (false);
				}
				
				byte []vido_header = new byte[18];
				sr.ReadExactly(vido_header);
				
				id = ""+(char)vido_header[0]+(char)vido_header[1]+(char)vido_header[2]+(char)vido_header[3];
				if(id=="vido")
				{
					Console.WriteLine("Melrefen Video Header");
				}
				else
				{
					Console.WriteLine("Not a Melrefen Video! Error #2");
					return (false);
				}
				
				// Width and height come from vido bytes 4-7, frame count from 8-11 and rate from
				// 12-13; bytes 14-17 are read but unused.
				bmhd_w = Utils.byte_swap(vido_header[5], vido_header[4]);
				bmhd_h = Utils.byte_swap(vido_header[7], vido_header[6]);
				bmhd_frames = Utils.swp(vido_header[11], vido_header[10], vido_header[9], vido_header[8]);
				bmhd_fps = Utils.byte_swap(vido_header[13], vido_header[12]);

				Console.WriteLine("*Res: "+bmhd_w.ToString()+" x "+bmhd_h.ToString());
				Console.WriteLine("*Frames: "+bmhd_frames.ToString()+" @ "+bmhd_fps.ToString()+" fps");

				// A zero width or height makes init fail; nothing else in the header is checked.
				if((bmhd_w==0)||(bmhd_h==0))
				{
					ok=false;
				}
			}
		}
		else
		{
			ok = false;
		}
		return ok;
	}
	public void run()
	{
		if(System.IO.File.Exists(fn))
		{
			try
			{
			using (System.IO.Stream sr = System.IO.File.OpenRead(fn))
			{
				// Both headers are read again only to move the stream to the first frame.
				byte []header = new byte[12];
				sr.ReadExactly(header);
				
				byte []vido_header = new byte[18];
				sr.ReadExactly(vido_header);
				
				// A zero rate would divide by zero in the frame delay, so 7 fps is used instead.
				if(bmhd_fps == 0){bmhd_fps = 7; Console.WriteLine("FPS forced : "+bmhd_fps.ToString());}
				
				frame.info_w = bmhd_w;
				frame.info_h = bmhd_h;
				frame.info_d = bmhd_d;
				frame.info_type = bmhd_type;
				frame.info_comp = bmhd_comp;
				frame.info_frames = bmhd_frames;
				frame.info_fps = bmhd_fps;
				
				Cvd1 pic = new Cvd1();
				pic.direct_init(bmhd_w, bmhd_h);
				
				// Four pixels share a byte, so a 160 by 100 movie needs 4000 bytes. The buffer
				// lives across frames, letting the delta decoders leave unchanged bytes from the
				// previous frame in place.
				byte []decomp = new byte[(bmhd_w/4)*bmhd_h];
				byte []head = new byte[6];
				byte []rles;
				Bitmap finalbmp = new Bitmap(bmhd_w, bmhd_h);
				Rectangle rect = new Rectangle(0, 0, finalbmp.Width, finalbmp.Height);					
				int[]pixels = new int[bmhd_w*bmhd_h];
					
				for(int i=0; i<bmhd_frames; i++)
				{
					int Size;
					int CompressionType;					
										
					sr.ReadExactly(head);
					//this is the repeat count
					Utils.byte_swap(head[1], head[0]);
					// Bytes 2-3 give the payload size and 4-5 the compression type; the repeat
					// count above is not acted on.
					Size = Utils.byte_swap(head[3], head[2]);
					CompressionType = Utils.byte_swap(head[5], head[4]);
					
					rles = new byte[Size];
					sr.ReadExactly(rles);
					
					switch(CompressionType)
					{
						case 0:
							Console.WriteLine("Type: 0. Uncompressed");
							// Copies up to whichever of payload and buffer is shorter.
							Array.Copy(rles, decomp, Math.Min(rles.Length, decomp.Length));
							break;
						case 1:
							Console.WriteLine("Type: 1. RLE");
							pic.rle_cv1(rles, decomp);
							break;
						case 2:
							Console.WriteLine("Type: 2. Delta");
							pic.dec1_cv1(rles, decomp);
							break;
						case 3:
							Console.WriteLine("Type: 3. Delta II");
							pic.dec2_cv1(rles, decomp);
							break;
						default:
							break;
					} //switch
					
					// An unknown type leaves decomp and pic.rgb untouched, so the previous image
					// is shown again.
					if((CompressionType>=0)&&(CompressionType<=3))
						pic.cydraw(decomp);
					Array.Copy(pic.rgb, pixels, pic.rgb.Length);
					BitmapData bd = finalbmp.LockBits(rect, ImageLockMode.ReadWrite, finalbmp.PixelFormat);
					IntPtr whereto = bd.Scan0;
					System.Runtime.InteropServices.Marshal.Copy(pixels, 0, whereto, pixels.Length);
					
					finalbmp.UnlockBits(bd);

					frame.show_frame(finalbmp);
					
					//handle delay here. test for pause here also.
					do{
						// Sleeps 1000/fps ms per frame, 142 ms at the forced 7 fps; pause repeats
						// the sleep and stop ends both loops.
						Thread.Sleep(1000/bmhd_fps);	
						if(frame.stop_playback==true)
						{
							Console.WriteLine("Stopping CVC Playback...");
							break;
						}
					}while(frame.pause_playback==true);
					if(frame.stop_playback==true){break;}
				}//frames
				frame.set_play_button();
				Console.WriteLine("Finished CVC Playback!");
			}//filestream
			}
			catch(System.IO.IOException e)
			{
				// a file shorter than its header says ends playback here
				Console.WriteLine("CVC : Problem loading the file!");
				Console.WriteLine(e);
				frame.set_play_button();
			}
		}//file exists
	} //run()
} //CVC Class
