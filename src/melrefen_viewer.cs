/*
 * Decodes four raster formats into 32-bit ARGB integers for a viewer: FLI/FLC animations, Amiga
 * ILBM pictures, QOI pictures and frames built from 4x4 pixel blocks of 15-bit colours. Flick is
 * stateful: init reads the header and stores the file name, View, size and speed, and run then
 * reopens the file and plays every frame. Each decoded frame goes to the View, and run polls the
 * View's stop and pause flags between frames. Iff.load and Qoi.load read a whole file and leave
 * the picture row-major in their public rgb array with bmhd_w and bmhd_h. Msvc.decode_msvc fills
 * an array the caller supplies, using the width and height passed to it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

/// <summary>
/// Call init before run on the same instance: run sizes its index grid and bitmap from bmhd_w and
/// bmhd_h, and sets its frame delay from bmhd_fps, all of which init fills in.
/// </summary>
public class Flick
{
	public int bmhd_w;	
	public int bmhd_h;		
	public int bmhd_d = 8;
	/// <summary>
	/// Filled only by run, from header bytes 6-7, and not by init.
	/// </summary>
	public int bmhd_frames;	
	public int bmhd_fps;		

	public const string bmhd_type = "FLI/FLC Animation";

	/// <summary>
	/// fn and frame are kept by init so that run can reopen the same file and report to the same
	/// View.
	/// </summary>
	private string fn;
	private View frame;

	/// <summary>
	/// Returns true only for a 0xAF11 or 0xAF12 type word with a non-zero width and height whose
	/// product fits an int. The header is read again later by run. A file shorter than 128 bytes
	/// makes ReadExactly throw, and nothing here catches it.
	/// </summary>
	public bool init (string filename, View parent)
	{
		bool okay = false;
		fn = filename;
		frame = parent;


		if (File.Exists (fn)) {
			using (var input = File.OpenRead (fn)) {

				byte[] buf = new byte[128];
				input.ReadExactly (buf);
				int fl_type = Utils.byte_swap (buf [4], buf [5]);

				// FLI SAME AS 0xAF11 i.e. type 1
				// FLC is 0xAF12
				switch (fl_type) {
				case 0xAF11:
					Console.WriteLine ("Old FLI file");
					frame.info_comp = "FLI (0xAF11)";
					// The old format gives its delay in 1/70 s ticks, so a speed of 5 gives 70 / 5
					// = 14 fps. Math.Max turns a zero speed into 1 so there is no division by
					// zero.
					int fli_speed = Utils.byte_swap (buf [16], buf [17]);
					Console.WriteLine ("FPS: " + fli_speed);
					bmhd_fps = 70 / Math.Max (fli_speed, 1);
					okay = true;
					break;

				case 0xAF12:
					frame.info_comp = "FLC (0xAF12)";
					Console.WriteLine ("New FLC file");
					// The newer format gives its delay in milliseconds, so 40 gives 25 fps. A
					// delay above 1000 gives 0 fps, which the sleep in run then treats as 1.
					bmhd_fps = 1000 / Math.Max (Utils.byte_swap (buf [16], buf [17]), 1);
					okay = true;
					break;

				// The frame rate is still computed for display, but okay stays false, so an
				// unknown type word is rejected.
				default:
					frame.info_comp = "Unknown FLI/FLC";
					Console.WriteLine ("Unknown FLI/FLC Type" + fl_type);
					bmhd_fps = 1000 / Math.Max (Utils.byte_swap (buf [16], buf [17]), 1);
					break;
				}			


				bmhd_w = Utils.byte_swap (buf [8], buf [9]);
				bmhd_h = Utils.byte_swap (buf [10], buf [11]);

				// This check comes after the switch, so it can turn an accepted type back into a
				// failure.
				if (bmhd_w == 0 || bmhd_h == 0 || (long)bmhd_w * bmhd_h > int.MaxValue) {
					okay = false;
				}
			}
		}

		return okay;
	}

	/// <summary>
	/// Bounds-checked read that advances pos. It throws EndOfStreamException, an IOException, so a
	/// truncated chunk ends playback through the catch in run and does not throw
	/// IndexOutOfRangeException.
	/// </summary>
	private static byte chunk_byte (byte[] data, ref int pos)
	{
		if (pos >= data.Length) {
			throw new EndOfStreamException ("FLC chunk data ended early");
		}

		return data [pos++];
	}

	/// <summary>
	/// Writes are clipped to the index grid, so skip counts and runs that go past the frame edges
	/// are dropped instead of throwing.
	/// </summary>
	private static void put_index (int[,] img, int x, int y, int index)
	{
		if (x >= 0 && x < img.GetLength (0) && y >= 0 && y < img.GetLength (1)) {
			img [x, y] = index;
		}
	}

	/// <summary>
	/// Replays the whole file once and decodes chunk by chunk into a persistent grid of palette
	/// indices. After each frame with picture data the grid is mapped through the palette and
	/// shown. Only IOException is caught; when it happens, the play button is restored as it is
	/// after a normal end.
	/// </summary>
	public void run ()
	{
		try {
			if (File.Exists (fn)) {
				using var input = File.OpenRead (fn);

				byte[] header = new byte[128];
				input.ReadExactly (header);

				// bits
				int depth = Utils.byte_swap (header [12], header [13]);

				Console.WriteLine ("Res: " + bmhd_w + " x " + bmhd_h + " x " + depth);
				// The grid outlives each frame, so delta chunks only change the pixels they name
				// and keep everything else from the previous frame.
				int[,] indices = new int[bmhd_w, bmhd_h];
				bmhd_frames = Utils.byte_swap (header [6], header [7]);
				Console.WriteLine ("Frames: " + bmhd_frames + " @ " + bmhd_fps + " fps");

				frame.info_w = bmhd_w;
				frame.info_h = bmhd_h;
				frame.info_d =depth;
				frame.info_type =bmhd_type;
				frame.info_frames = bmhd_frames;
				frame.info_fps = bmhd_fps;

				byte[] frame_header = new byte[16];
				int pos;
				bool refresh = false;
				byte[] chunk_header = new byte[6];
				// chunk_data is replaced per chunk, with a size that comes from the chunk header.
				byte[] chunk_data = new byte[1];

				int x, y, j, k, count;
				// The same pixel buffer and bitmap are reused for every frame.
				int[] pixels = new int[bmhd_w * bmhd_h];
				System.Drawing.Bitmap bmp = new System.Drawing.Bitmap (bmhd_w, bmhd_h);
				System.Drawing.Rectangle bmp_r = new System.Drawing.Rectangle (0, 0,
				                                                              bmp.Width, bmp.Height);
				// Every entry stays 0, fully transparent black, until a palette chunk sets it.
				int[] cmap = new int[256];

				for (int f = 0; f < bmhd_frames; f++) {
					// The frame's own size field is not read. Only the chunk headers move the
					// stream forward, so frame chunks must follow one another with nothing in
					// between.
					input.ReadExactly (frame_header);

					int chunks = Utils.byte_swap (frame_header [6], frame_header [7]);
					refresh = false;

					for (int a = 0; a < chunks; a++) {
						input.ReadExactly (chunk_header);

						// The 32-bit size counts the 6-byte chunk header, so each case reads or
						// skips chunk_size - 6 bytes.
						int chunk_size = Utils.swp (chunk_header [0], chunk_header [1], chunk_header [2], chunk_header [3]);
						int chunk_type = Utils.byte_swap (chunk_header [4], chunk_header [5]);
						refresh = false;

						// Rejects sizes smaller than a header or larger than what is left of the
						// file before anything is allocated from them.
						if (chunk_size < 6 || chunk_size - 6 > input.Length - input.Position) {
							throw new EndOfStreamException ("FLC chunk size " + chunk_size + " does not fit the file");
						}

						switch (chunk_type) {
						case 11:
							// Remembered so the stream can be put exactly at the chunk end
							// afterwards, whatever the packets used.
							long cm_end = input.Position + chunk_size - 6;
							byte[] cmcol = new byte[4];
							input.ReadExactly (cmcol);

							// Each packet skips cmcol [2] entries, then sets cmcol [3] of them.
							int cm_first = 0;
							// The first two bytes give the packet count. Bytes 2 and 3 give the
							// first packet's skip and count, and later packets reload only those
							// two bytes.
							for (int packet = Utils.byte_swap (cmcol [0], cmcol [1]); packet > 0; packet--) {
								cm_first += cmcol [2];
								int cmcount = cmcol [3];
								// A count byte of 0 stands for all 256 entries.
								if (cmcount == 0) {
									cmcount = 256;
								}

								if (cmcount < 0) {
									cmcount += 256;
								}

								chunk_data = new byte[cmcount * 3];
								input.ReadExactly (chunk_data);

								int mapbyte = 0;
								for (int cmap_col = 0; cmap_col < cmcount; cmap_col++) {
									int tred = chunk_data [mapbyte];

									if (tred < 0) {
										tred += 256;
									}

									int tgrn = chunk_data [mapbyte + 1];

									if (tgrn < 0) {
										tgrn += 256;
									}

									int tblu = chunk_data [mapbyte + 2];

									if (tblu < 0) {
										tblu += 256;
									}

									mapbyte += 3;
									// Colour components in this chunk type range from 0 to 63.
									// Shifting left by 2 stretches them to 0-252, so 63 becomes
									// 252.
									tred <<= 2;
									tgrn <<= 2;
									tblu <<= 2;
									// Masking with 255 wraps an index that runs past the end back
									// to the start of the palette, so the write never goes outside
									// cmap.
									cmap [(cm_first + cmap_col) & 255] = (255 << 24) + (tred << 16) + (tgrn << 8) + tblu;
								}

								cm_first += cmcount;
								if (packet > 1) {
									// The last packet has no following skip/count pair, so only
									// earlier packets read one.
									input.ReadExactly (cmcol, 2, 2);
								}
							}
							// Seeking to the end recorded above keeps the next chunk header
							// aligned even if the chunk holds padding or more packets than were
							// read.
							input.Seek (cm_end, SeekOrigin.Begin);
							break;

						case 12:
							chunk_data = new byte[chunk_size - 6];
							input.ReadExactly (chunk_data);

							if (chunk_data.Length < 4) {
								throw new EndOfStreamException ("FLC delta chunk is too short");
							}

							// First line to change and number of lines changed, so only rows ltop
							// to ltop + llines - 1 are touched.
							var ltop = Utils.byte_swap (chunk_data [0], chunk_data [1]);
							var llines = Utils.byte_swap (chunk_data [2], chunk_data [3]);
							pos = 4;

							for (y = ltop; y < ltop + llines; y++) {
								x = 0;
								// Each line starts with its own packet count, and x restarts at
								// column 0.
								int pack_count = chunk_byte (chunk_data, ref pos);

								if (pack_count < 0) {
									pack_count += 256;
								}

								for (j = 0; j < pack_count; j++) {
									int toskip = chunk_byte (chunk_data, ref pos);

									if (toskip < 0) {
										toskip += 256;
									}

									x += toskip;
									// The count is read as signed: a positive value copies that
									// many literal bytes, and a negative one repeats one byte. For
									// example, 0xFD is -3, so the next byte is written 3 times. A
									// zero count writes nothing.
									count = (sbyte)chunk_byte (chunk_data, ref pos);

									if (count > 0) {
										for (k = 0; k < count; k++) {
											int index = chunk_byte (chunk_data, ref pos);

											if (index < 0) {
												index += 256;
											}

											put_index (indices, x, y, index);
											x++;
										}
									} else if (count < 0) {
										// Repeats a single byte.
										count = -count;
										int index = chunk_byte (chunk_data, ref pos);

										if (index < 0) {
											index += 256;
										}

										for (k = 0; k < count; k++) {
											put_index (indices, x, y, index);
											x++;
										}
									}
								}
							}

							refresh = true;
							break;

						case 4:
							// Same packet layout as type 11, but the components are full 8-bit
							// values.
							long cols_end = input.Position + chunk_size - 6;
							byte[] cols = new byte[4];
							input.ReadExactly (cols);

							int cols_first = 0;
							for (int packet = Utils.byte_swap (cols [0], cols [1]); packet > 0; packet--) {
								cols_first += cols [2];
								int ncols = cols [3];

								if (ncols == 0) {
									ncols = 256;
								}

								if (ncols < 0) {
									ncols += 256;
								}

								chunk_data = new byte[ncols * 3];
								input.ReadExactly (chunk_data);

								int byi = 0;
								for (int a1 = 0; a1 < ncols; a1++) {
									int tr = chunk_data [byi];

									if (tr < 0) {
										tr += 256;
									}

									int tg = chunk_data [byi + 1];

									if (tg < 0) {
										tg += 256;
									}

									int tb = chunk_data [byi + 2];

									if (tb < 0) {
										tb += 256;
									}

									byi += 3;
									// There is no shift here, unlike type 11, because these values
									// already range from 0 to 255.
									cmap [(cols_first + a1) & 255] = (255 << 24) + (tr << 16) + (tg << 8) + tb;
								}

								cols_first += ncols;
								if (packet > 1) {
									input.ReadExactly (cols, 2, 2);
								}
							}
							input.Seek (cols_end, SeekOrigin.Begin);
							break;

						case 15:
							chunk_data = new byte[chunk_size - 6];
							input.ReadExactly (chunk_data);
							pos = 0;

							// Full-frame run-length image that covers every row of the frame.
							for (y = 0; y < bmhd_h; y++) {
								x = 0;
								// The line's leading byte is read and dropped. Each line is
								// decoded until x reaches the width instead.
								_ = chunk_byte (chunk_data, ref pos);
								do {
									// The signs are the reverse of type 12: a positive count
									// repeats the next byte, and a negative count copies -count
									// literal bytes. A zero count moves x nowhere but still uses
									// up its byte, so a string of zeros ends at the chunk_byte
									// exception.
									count = (sbyte)chunk_byte (chunk_data, ref pos);

									if (count > 0) {
										int index = chunk_byte (chunk_data, ref pos);

										if (index < 0) {
											index += 256;
										}

										for (k = 0; k < count; k++) {
											put_index (indices, x, y, index);
											x++;
										}
									} else {
										count = -count;

										for (k = 0; k < count; k++) {
											int index = chunk_byte (chunk_data, ref pos);

											if (index < 0) {
												index += 256;
											}

											put_index (indices, x, y, index);
											x++;
										}
									}
								} while (x < bmhd_w);
							}

							refresh = true;
							break;

						case 16:
							// byte
							chunk_data = new byte[chunk_size - 6];
							input.ReadExactly (chunk_data);
							pos = 0;

							// Raw frame: one index byte per pixel, row by row, with no packing.
							for (y = 0; y < bmhd_h; y++) {
								for (x = 0; x < bmhd_w; x++) {
									int index = chunk_byte (chunk_data, ref pos);

									if (index < 0) {
										index += 256;
									}

									indices [x, y] = index;
								}
							}

							refresh = true;
							break;

						case 7:
							// word delta: each line starts with words that skip lines (0xC000) or set
							// the last pixel (0x8000), then a packet count; each packet skips columns
							// and copies (count > 0) or repeats (count < 0) pixel pairs
							chunk_data = new byte[chunk_size - 6];
							input.ReadExactly (chunk_data);
							pos = 0;
							// The first word is the number of lines that carry packets. Lines that
							// are only skipped do not count.
							int dl_lines = Utils.byte_swap (chunk_byte (chunk_data, ref pos), chunk_byte (chunk_data, ref pos));
							y = 0;

							for (int dl = 0; dl < dl_lines; dl++) {
								int word;
								do {
									word = Utils.byte_swap (chunk_byte (chunk_data, ref pos), chunk_byte (chunk_data, ref pos));

									// A word with both top bits set is a negative line skip. For
									// example, 0xFFFE adds 0x10000 - 0xFFFE = 2 to y.
									if ((word & 0xC000) == 0xC000) {
										y += 0x10000 - word;
									} else if ((word & 0xC000) == 0x8000) {
										// A word with only bit 15 set puts its low byte in the
										// last column of the current line.
										put_index (indices, bmhd_w - 1, y, word & 0xFF);
									}
								} while ((word & 0x8000) != 0);

								x = 0;
								// The loop above ends on the first word with bit 15 clear, and
								// that word is the packet count for this line.
								for (j = 0; j < word; j++) {
									// The column skip is added unsigned, 0 to 255.
									x += chunk_byte (chunk_data, ref pos);
									count = (sbyte)chunk_byte (chunk_data, ref pos);

									if (count > 0) {
										// A positive count copies count pixel pairs, so 2 * count
										// bytes.
										for (k = 0; k < count * 2; k++) {
											put_index (indices, x, y, chunk_byte (chunk_data, ref pos));
											x++;
										}
									} else if (count < 0) {
										// A negative count repeats the one pair lo, hi for -count
										// pairs.
										int lo = chunk_byte (chunk_data, ref pos);
										int hi = chunk_byte (chunk_data, ref pos);

										for (k = 0; k < -count; k++) {
											put_index (indices, x, y, lo);
											put_index (indices, x + 1, y, hi);
											x += 2;
										}
									}
								}
								// After its packets, each line moves down one row, in addition to
								// any skips read before it.
								y++;
							}

							refresh = true;
							break;

						case 13:
						case 14:
						default:
							// These types are logged and then skipped by their stated size, so
							// they never change the grid or the palette.
							Console.WriteLine (chunk_type + ". Unknown Chunk [" + chunk_size + "]");
							// skip
							input.Seek (chunk_size - 6, SeekOrigin.Current);
							break;
						}
					}

					if (refresh) {
						pos = 0;

						// upack pixels
						for (y = 0; y < bmhd_h; y++) {
							for (x = 0; x < bmhd_w; x++) {
								int index = indices [x, y];
								// Indices come from single bytes, so each is from 0 to 255 and
								// always fits cmap.
								int pix = cmap [index];
								pixels [pos] = pix;
								pos++;
							}
						}

						// A Bitmap built from just a width and height is 32-bit ARGB, so each int
						// in pixels is one pixel. Rows have no padding, and one Marshal.Copy fills
						// the whole bitmap.
						System.Drawing.Imaging.BitmapData bmp_data = bmp.LockBits (bmp_r,
						                                                          System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
						IntPtr bmp_p = bmp_data.Scan0;
						Marshal.Copy (pixels, 0, bmp_p, pixels.Length);
						bmp.UnlockBits (bmp_data);
						// The same Bitmap object is handed over for every frame and overwritten by
						// the next one.
						frame.show_frame (bmp);
					}

					do {
						// One frame interval is slept at least once. While the View is paused, the
						// loop keeps sleeping in steps of the same length and checks for stop
						// after each step.
						Thread.Sleep (1000 / Math.Max (bmhd_fps, 1));

						if (frame.stop_playback == true) {
							Console.WriteLine ("Stopping FLIC Playback...");
							break;
						}
					} while (frame.pause_playback == true);

					// Stop leaves the inner wait loop first, so it is checked again here to leave
					// the frame loop as well.
					if (frame.stop_playback == true) {
						break;
					}
				}

				// Runs after the last frame or after a stop, so the View's play control is reset
				// however playback ended.
				frame.set_play_button();
				input.Close ();
			}
		} catch (IOException e) {
			Console.WriteLine ("FLC : Problem loading the file!");
			Console.WriteLine (e);
			frame.set_play_button ();
		}
	}//run
}

/// <summary>
/// Reads an IFF ILBM picture chunk by chunk, expands the body if it is compressed, and then turns
/// its bitplanes into ARGB in rgb.
/// </summary>
public class Iff
{
	public int bmhd_w;	
	public int bmhd_h;		
	public int bmhd_d;		

	// text
	public string bmhd_comp_txt = "Compressed";
	public const string bmhd_type = "Amiga ILBM";

	// Colours
	public int[] rgb;
	/// <summary>
	/// Set from a CAMG chunk. It makes cydraw treat the top two bits of each pixel as a
	/// hold-and-modify control.
	/// </summary>
	private bool HAM;

	// Private colour struct
	private struct Pixel
	{
		public int r;
		public int g;
		public int b;
	}

	/// <summary>
	/// The 256-entry palette is filled by CMAP, and its upper half can be filled by the
	/// extra-half-bright rule.
	/// </summary>
	private Pixel[] my_rgb = new Pixel[256];

	/// <summary>
	/// Handles one row at a time. For each byte column it gathers one bit from every plane of that
	/// row to build eight pixel values. Each value then goes through the palette, the HAM rules, or
	/// the 24-bit path. The result for pixel (x, row) goes to rgb[row * width + x].
	/// </summary>
	private void cydraw (byte[] from, int width, int height, int planes, int mask_planes)
	{
		int n = 0, i, j;
		int r, g, b, cnt, cur, needed_bytes;
		int[] pixbuf = new int[8];
		int[] pixbufg = new int[8];
		int[] pixbufb = new int[8];

		n = 0;
		// Number of bytes in each plane row, rounded up to an even count.
		needed_bytes = needed (width);
		byte_width (width);

		for (int row = 0; row < height; row++) {
			cur = n;
			int rgb_width = 0;
			// Last R G B
			int lr = 0;
			int lg = 0;
			int lb = 0;

			for (j = 0; j < needed_bytes; j++) {
				Array.Clear (pixbuf, 0, pixbuf.Length);
				Array.Clear (pixbufg, 0, pixbufg.Length);
				Array.Clear (pixbufb, 0, pixbufb.Length);
				cnt = cur;

				// Not 24bit we are re-arranging the bit-planes

				if (planes < 24) {
					// Plane i adds bit i to the pixel value. The planes of one row lie
					// needed_bytes apart in the data.
					for (i = 0; i < planes; i++) {
						int pl_0 = from [cnt] & 1;
						int pl_1 = (from [cnt] & 2) >> 1;
						int pl_2 = (from [cnt] & 4) >> 2;
						int pl_3 = (from [cnt] & 8) >> 3;
						int pl_4 = (from [cnt] & 16) >> 4;
						int pl_5 = (from [cnt] & 32) >> 5;
						int pl_6 = (from [cnt] & 64) >> 6;
						int pl_7 = (from [cnt] & 128) >> 7;
						// The most significant bit of each plane byte is the leftmost of its eight
						// pixels.
						pixbuf [0] += (pl_7 << i);
						pixbuf [1] += (pl_6 << i);
						pixbuf [2] += (pl_5 << i);
						pixbuf [3] += (pl_4 << i);
						pixbuf [4] += (pl_3 << i);
						pixbuf [5] += (pl_2 << i);
						pixbuf [6] += (pl_1 << i);
						pixbuf [7] += (pl_0 << i);
						cnt += needed_bytes;
					}
				} else {
					// With 24 or more planes, planes 0-7 make red, 8-15 green and 16-23 blue, each
					// used directly as an 8-bit value with no palette lookup.
					for (i = 0; i < 8; i++) {
						int pl_0 = from [cnt] & 1;
						int pl_1 = (from [cnt] & 2) >> 1;
						int pl_2 = (from [cnt] & 4) >> 2;
						int pl_3 = (from [cnt] & 8) >> 3;
						int pl_4 = (from [cnt] & 16) >> 4;
						int pl_5 = (from [cnt] & 32) >> 5;
						int pl_6 = (from [cnt] & 64) >> 6;
						int pl_7 = (from [cnt] & 128) >> 7;
						pixbuf [0] += (pl_7 << i);
						pixbuf [1] += (pl_6 << i);
						pixbuf [2] += (pl_5 << i);
						pixbuf [3] += (pl_4 << i);
						pixbuf [4] += (pl_3 << i);
						pixbuf [5] += (pl_2 << i);
						pixbuf [6] += (pl_1 << i);
						pixbuf [7] += (pl_0 << i);
						cnt += needed_bytes;
					}

					for (i = 8; i < 16; i++) {
						int pl_0 = from [cnt] & 1;
						int pl_1 = (from [cnt] & 2) >> 1;
						int pl_2 = (from [cnt] & 4) >> 2;
						int pl_3 = (from [cnt] & 8) >> 3;
						int pl_4 = (from [cnt] & 16) >> 4;
						int pl_5 = (from [cnt] & 32) >> 5;
						int pl_6 = (from [cnt] & 64) >> 6;
						int pl_7 = (from [cnt] & 128) >> 7;
						pixbufg [0] += (pl_7 << i - 8);
						pixbufg [1] += (pl_6 << i - 8);
						pixbufg [2] += (pl_5 << i - 8);
						pixbufg [3] += (pl_4 << i - 8);
						pixbufg [4] += (pl_3 << i - 8);
						pixbufg [5] += (pl_2 << i - 8);
						pixbufg [6] += (pl_1 << i - 8);
						pixbufg [7] += (pl_0 << i - 8);
						cnt += needed_bytes;
					}

					for (i = 16; i < 24; i++) {
						int pl_0 = from [cnt] & 1;
						int pl_1 = (from [cnt] & 2) >> 1;
						int pl_2 = (from [cnt] & 4) >> 2;
						int pl_3 = (from [cnt] & 8) >> 3;
						int pl_4 = (from [cnt] & 16) >> 4;
						int pl_5 = (from [cnt] & 32) >> 5;
						int pl_6 = (from [cnt] & 64) >> 6;
						int pl_7 = (from [cnt] & 128) >> 7;
						pixbufb [0] += (pl_7 << i - 16);
						pixbufb [1] += (pl_6 << i - 16);
						pixbufb [2] += (pl_5 << i - 16);
						pixbufb [3] += (pl_4 << i - 16);
						pixbufb [4] += (pl_3 << i - 16);
						pixbufb [5] += (pl_2 << i - 16);
						pixbufb [6] += (pl_1 << i - 16);
						pixbufb [7] += (pl_0 << i - 16);
						cnt += needed_bytes;
					}
				}

				// change 8 bytes or 24 for bitmap data
				for (i = 0; i < 8; i++) {
					if (planes < 24) {
						// The value is reduced modulo the palette size, so deep values cannot
						// index past the 256 entries.
						int pen = pixbuf [i] % my_rgb.Length;
						r = my_rgb [pen].r;
						g = my_rgb [pen].g;
						b = my_rgb [pen].b;

						// Hold And Modify (HAM6 and HAM8)
						if (HAM) {
							// With 6 planes, the top two bits select the mode: 00 means a palette
							// pen, 01 changes blue, 10 changes red and 11 changes green. The other
							// two components are kept from the previous pixel.
							switch (planes) {
							case 6:
								if ((pixbuf [i] & 48) == 32) {
									// The 4-bit value is copied into both nibbles, so 0xA becomes
									// 0xAA and 0xF becomes 0xFF, covering the full 0-255 range.
									r = (pixbuf [i] & 15) << 4;
									r |= (pixbuf [i] & 15);
									g = lg;
									b = lb;
								}
							
								if ((pixbuf [i] & 48) == 48) {
									r = lr;
									g = (pixbuf [i] & 15) << 4;
									g |= (pixbuf [i] & 15);
									b = lb;
								}
							
								if ((pixbuf [i] & 48) == 16) {
									r = lr;
									g = lg;
									b = (pixbuf [i] & 15) << 4;
									b |= (pixbuf [i] & 15);
								}

								break;
						
							case 8:
								if ((pixbuf [i] & 192) == 128) {
									// With 8 planes, the control bits are 7 and 6, and the 6-bit
									// value is shifted left by 2, so 63 becomes 252.
									r = (pixbuf [i] & 63) << 2;
									g = lg;
									b = lb;
								}
							
								if ((pixbuf [i] & 192) == 192) {
									r = lr;
									g = (pixbuf [i] & 63) << 2;
									b = lb;
								}
							
								if ((pixbuf [i] & 192) == 64) {
									r = lr;
									g = lg;
									b = (pixbuf [i] & 63) << 2;
								}

								break;
							}
						
							// The carried colour starts at black on each row and is updated only
							// in HAM mode.
							lr = r;
							lg = g;
							lb = b;
						}			
					} else {
						r = pixbuf [i];
						g = pixbufg [i];
						b = pixbufb [i];
					}

					int p = row * width + rgb_width;
					rgb [p] = (-16777216) + (r << 16) + (g << 8) + (b);
					rgb_width++;
					// The last byte column can hold padding bits beyond the width, so the loop
					// stops as soon as the row has width pixels.
					if (rgb_width == width) {
						break;
					}
				}

				cur++;
				if (rgb_width == width) {
					break;
				}
			}

			// at least one byte, and a mask plane follows the image planes of each row
			n += (needed_bytes * (planes + mask_planes));
		}
	}

	private int byte_width (int w)
	{
		int s;
		s = w * 3;
		int i = 0;

		do {
			i += 4;
		} while (i < s);

		return i;
	}

	/// <summary>
	/// Counts how many groups of 8 pixels the width needs, then rounds an odd count up. Width 20
	/// gives 3, which becomes 4; width 320 gives 40.
	/// </summary>
	private int needed (int w)
	{
		int res = 0;

		while (w > 0) {
			w -= 8;
			res++;
		}

		if (((res) & 1) == 1) {
			res++;
		}

		return (res);
	}

	/// <summary>
	/// Returns true once a BODY chunk is read with compression 0 or 1. Chunks are processed in file
	/// order until BODY, and reading stops there. The returned value does not show whether the
	/// expanded data was as long as expected.
	/// </summary>
	public bool load (string fn)
	{
		bool ok = false;

		if (File.Exists (fn)) {
			// read the file
			using (var input = File.OpenRead (fn)) {
				byte[] head = new byte[12], chunk_data, chunk_header = new byte[8];
				input.ReadExactly (head);

				string form_type;
				// Bytes 8 to 11 of the FORM header give the form type. Only "ILBM" is accepted.
				form_type = "" + (char)head [8] + (char)head [9] + (char)head [10] + (char)head [11];

				if (form_type == "ILBM") {
					Console.WriteLine ("Amiga IFF Image");
				} else {
					Console.WriteLine ("Not IFF Image! ID {0}", form_type);
					return false;
				}

				HAM = false;

				bool extra_half = false;
			
				chunk_header = new byte[8];
				byte[] bmhd = new byte[20];
				chunk_data = new byte[0];
				int pic_bytes = 0, siz = 0, body_size = 0, comp = 0, mask = 0, planes = 0;
				bool body = false;

				do {
					input.ReadExactly (chunk_header);
					string chnk;
					chnk = "" + (char)chunk_header [0] + (char)chunk_header [1] + (char)chunk_header [2] + (char)chunk_header [3];
					// IFF sizes are big-endian, so the bytes are passed to Utils.swp in reverse
					// order.
					siz = Utils.swp (chunk_header [7], chunk_header [6], chunk_header [5], chunk_header [4]);

					// A negative size or one larger than the rest of the file stops loading before
					// any buffer is allocated from it.
					if (siz < 0 || siz > input.Length - input.Position) {
						Console.WriteLine ("Chunk {0} size {1} does not fit the file!", chnk, siz);
						return false;
					}

					switch (chnk) {
					case "BMHD":
						input.ReadExactly (bmhd);
						// BMHD is read as a fixed 20 bytes. Width and height come from its first
						// four bytes, and the plane count, masking and compression from bytes 8, 9
						// and 10.
						bmhd_w = Utils.byte_swap (bmhd [1], bmhd [0]);
						bmhd_h = Utils.byte_swap (bmhd [3], bmhd [2]);
						planes = bmhd [8];
						mask = bmhd [9];
						comp = bmhd [10];

						// Both the pixel count and the planar byte count must fit an int before
						// the arrays are allocated.
						if ((long)bmhd_w * bmhd_h > int.MaxValue || (long)needed (bmhd_w) * bmhd_h * (planes + (mask == 1 ? 1 : 0)) > int.MaxValue) {
							Console.WriteLine ("Image dimensions are too large! {0} x {1} x {2}", bmhd_w, bmhd_h, planes);
							return false;
						}

						rgb = new int[bmhd_w * bmhd_h];
						// A masking value of 1 adds one mask plane per row. For example, 320 x 200
						// with 5 planes needs 40 * 200 * 5 = 40000 bytes.
						pic_bytes = needed (bmhd_w) * bmhd_h * (planes + (mask == 1 ? 1 : 0));
						Console.WriteLine ("Loading Bitmap Header");
						Console.WriteLine ("--> Size  : {0}", siz);
						Console.WriteLine ("--> Dimensions  : {0} x {1} x {2}", bmhd_w, bmhd_h, planes);
						Console.WriteLine ("--> Compression  : {0}", comp);

						if (comp == 0) {
							bmhd_comp_txt = "Uncompressed";
						}

						Console.WriteLine ("--> Mask  : {0}", mask);
						Console.WriteLine ("--> Pic Bytes  : {0}", pic_bytes);
						bmhd_d = planes;
						break;

					case "CAMG":
						Console.WriteLine ("Loading CAMG");
						Console.WriteLine ("--> Size  : {0}", siz);
						byte[] data = new byte[4];
						input.ReadExactly (data);
						// Bit 0x80 marks extra half bright and bit 0x800 marks hold-and-modify.
						int camg = Utils.swp (data [3], data [2], data [1], data [0]);

						if ((camg & 128) == 128) {
							Console.WriteLine ("--> Extra Half Bright (EHB)");
							extra_half = true;

							// a colour map read before this chunk gets its half-bright colours here
							for (int i = 0; i < 32; i++) {
								my_rgb [32 + i].r = my_rgb [i].r >> 1;
								my_rgb [32 + i].g = my_rgb [i].g >> 1;
								my_rgb [32 + i].b = my_rgb [i].b >> 1;
							}
						}
					
						if ((camg & 2048) == 2048) {
							Console.WriteLine ("--> Hold And Modify (HAM)");
							HAM = true;
						}
					
						break;

					case "CMAP":
						Console.WriteLine ("Loading Colour Map");
						Console.WriteLine ("--> Size  : {0}", siz);
						// Each colour takes 3 bytes, and at most 256 are kept. The whole chunk is
						// still read so that the stream stays aligned.
						int ncolor = Math.Min (siz / 3, my_rgb.Length);
						Console.WriteLine ("--> Colours  : {0}", ncolor);
						chunk_data = new byte[siz];
						input.ReadExactly (chunk_data);
						int x = 0;
					
						for (int i = 0; i < ncolor; i++) {
							my_rgb [i].r = chunk_data [x];
							my_rgb [i].g = chunk_data [x + 1];
							my_rgb [i].b = chunk_data [x + 2];
							x += 3;
						}
					
						if (extra_half) {
							x = 0;
						
							// When CAMG came first, each colour read here also writes its
							// half-brightness copy 32 entries higher.
							for (int i = 0; i < ncolor && 32 + i < my_rgb.Length; i++) {
								my_rgb [32 + i].r = chunk_data [x] >> 1;
								my_rgb [32 + i].g = chunk_data [x + 1] >> 1;
								my_rgb [32 + i].b = chunk_data [x + 2] >> 1;
								x += 3;
							}
						}

						break;
					
					case "BODY":
						Console.WriteLine ("Loading BODY");
						Console.WriteLine ("--> Size  : {0}", siz);
						body_size = siz;

						// BODY ends the chunk loop, so any chunks after it are never read.
						chunk_data = new byte[body_size];
						input.ReadExactly (chunk_data);
						body = true;
						break;

					default:
						Console.WriteLine ("Unknown Chunk! {0}", chnk);
						byte[] skip = new byte[siz];
						input.ReadExactly (skip);
						break;
					}

					// chunks of odd size are padded to an even length
					input.Seek (siz & 1, SeekOrigin.Current);
				
				} while (!body);

				input.Close ();
			
				byte[] pic = new byte[pic_bytes];
			
				// Compression 0 is raw planar data and 1 is byte run encoding. Any other value
				// leaves pic zeroed and the result false.
				switch (comp) {
				case 0:
					Console.WriteLine ("Not compressed!");
					// A body shorter than expected leaves the rest of pic at zero.
					System.Array.Copy (chunk_data, pic, Math.Min (chunk_data.Length, pic.Length));
					ok = true;
					break;
				
				case 1:
					Console.WriteLine ("Decompressing!");
					bool done = false;
					int cnt = 0;
					int rcnt = 0;

					do {
						int m = chunk_data [cnt];
						if (m < 0) {
							m += 256;
						}

						cnt++;
						
						if (cnt < body_size) {
							// A control byte from 0 to 127 copies the next m + 1 bytes literally.
							if (m >= 0 & m <= 127) {
								for (int i = 0; i < m + 1 && cnt < body_size && rcnt < pic.Length; i++) {
									pic [rcnt] = chunk_data [cnt];
									cnt++;
									rcnt++;
								}
							}
												
							// 128 is skipped without producing output.
							if (m == 128) {
								Console.WriteLine("No-op byte found! {0} / {1}", cnt, body_size);
							}

							// A control byte from 129 to 255 repeats the next byte 257 - m times.
							// For example, 254 gives 3 copies. Output is capped at pic.Length.
							if (m > 128) {
								byte data = chunk_data [cnt];
								cnt++;

								for (int i = 0; i < 255 - m + 2 && rcnt < pic.Length; i++) {
									pic [rcnt] = data;
									rcnt++;
								}
							}
						} else {
							Console.WriteLine("Exit due to size {0} / {1}", cnt, body_size);
							done = true;
						}
					} while (cnt < body_size && done == false);

					Console.WriteLine ("Uncompressed bytes {0} should be near {1}", rcnt, pic_bytes);
					ok = true;
					break;
				
				default:
					Console.WriteLine ("Unknown compression method so aborting!");
					break;
				}			
							
				// Runs on every path that reaches here, including an unknown compression, in which
				// case it draws the zero-filled buffer.
				cydraw (pic, bmhd_w, bmhd_h, planes, mask == 1 ? 1 : 0);
			}
		}

		return (ok);
	}//load	
}

/// <summary>
/// Decodes frames made of 4x4 pixel blocks with 15-bit colours. It keeps only the width and height
/// given through direct_init.
/// </summary>
public class Msvc
{
	public int bmhd_w;
	public int bmhd_h;

	public void direct_init(int w, int h)
	{
		bmhd_h = h;
		bmhd_w = w;
	}

	/// <summary>
	/// Little-endian pair: (0x34, 0x12) gives 0x1234.
	/// </summary>
	public static int bytes_to_int (byte a, byte b)
	{
		// convert bytes
		int bytes1 = a;

		if (bytes1 < 0) {
			bytes1 += 256;
		}

		int bytes2 = b;

		if (bytes2 < 0) {
			bytes2 += 256;
		}

		return bytes1 + (bytes2 << 8);
	}//bytes_to_int

	/// <summary>
	/// Expands 5-5-5 colour by shifting each 5-bit field to the top of its byte, so 0x7FFF gives
	/// (248, 248, 248). Bit 15 is masked off.
	/// </summary>
	private int to_argb (int col)
	{
		int r = (col & 0x7c00) >> 7;
		int g = (col & 0x03e0) >> 2;
		int b = (col & 0x001f) << 3;
		return (-16777216) + (r << 16) + (g << 8) + ((b) & 255);
	}

	/// <summary>
	/// off is the top-left of the block in array order, and four rows of four pixels are filled
	/// going up in index.
	/// </summary>
	private void cram8c1 (int[] rgb, int off, int clr, int rdec)
	{
		for (int k = 0; k < 4; k++) {
			rgb [off] = clr;
			rgb [off + 1] = clr;
			rgb [off + 2] = clr;
			rgb [off + 3] = clr;
			off += rdec;
		}
	}

	/// <summary>
	/// For rows off and off - rdec, flag bits 0-3 and 4-7 pick colour cB when set and cA when
	/// clear.
	/// </summary>
	private void cram8c2 (int[] rgb, int off, byte flag, int cA, int cB, int rdec)
	{
		int c0 = to_argb (cB);
		int c1 = to_argb (cA);
		rgb [off] = (flag & 0x01) == 0x01 ? c0 : c1;
		rgb [off + 1] = (flag & 0x02) == 0x02 ? c0 : c1;
		rgb [off + 2] = (flag & 0x04) == 0x04 ? c0 : c1;
		rgb [off + 3] = (flag & 0x08) == 0x08 ? c0 : c1;
		off -= rdec;
		rgb [off] = (flag & 0x10) == 0x10 ? c0 : c1;
		rgb [off + 1] = (flag & 0x20) == 0x20 ? c0 : c1;
		rgb [off + 2] = (flag & 0x40) == 0x40 ? c0 : c1;
		rgb [off + 3] = (flag & 0x80) == 0x80 ? c0 : c1;
	}

	/// <summary>
	/// Same two-row layout as cram8c2, but the left two columns choose between cB0 and cA0, and the
	/// right two between cB1 and cA1.
	/// </summary>
	private void cram8c4 (int[] rgb, int off, byte flag, int cA0, int cA1, int cB0, int cB1, int rowDec)
	{
		int c0 = to_argb (cA0);
		int c1 = to_argb (cA1);
		int c2 = to_argb (cB0);
		int c3 = to_argb (cB1);
		rgb [off] = (flag & 0x01) == 0x01 ? c2 : c0;
		rgb [off + 1] = (flag & 0x02) == 0x02 ? c2 : c0;
		rgb [off + 2] = (flag & 0x04) == 0x04 ? c3 : c1;
		rgb [off + 3] = (flag & 0x08) == 0x08 ? c3 : c1;
		off -= rowDec;
		rgb [off] = (flag & 0x10) == 0x10 ? c2 : c0;
		rgb [off + 1] = (flag & 0x20) == 0x20 ? c2 : c0;
		rgb [off + 2] = (flag & 0x40) == 0x40 ? c3 : c1;
		rgb [off + 3] = (flag & 0x80) == 0x80 ? c3 : c1;
	}

	/// <summary>
	/// A block spans rows y - 3 to y and columns x to x + 3, so checking its lowest and highest
	/// array index is enough. For example, with width 8, x 4 and y 3, the range is 4 to 31.
	/// </summary>
	private static bool block_fits (int[] rgb, int x, int y, int width)
	{
		return (y - 3) * width + x >= 0 && y * width + x + 3 < rgb.Length;
	}

	/// <summary>
	/// Blocks are decoded left to right, starting at the highest array row and moving up by 4 rows
	/// at a time. Decoding stops when the input runs out, when a block's data would be cut short,
	/// or when y goes below 0.
	/// </summary>
	public void decode_msvc (byte[] from, int[] to, int width, int height)
	{
		int v_siz = from.Length;
		int t_in = 0;
		int off, col, col0, col1;
		int skip;
		byte c0, c1;
		int b0, b1;
		// y names the highest of the four rows in the current block.
		int x = 0, y = height - 1;

		do {
			if (t_in + 1 >= v_siz) {
				break;
			}

			// pixels
			c0 = (from [t_in + 0]);
			c1 = (from [t_in + 1]);

			// convert bytes
			b0 = c0;

			if (b0 < 0) {
				b0 += 256;
			}

			b1 = c1;

			if (b1 < 0) {
				b1 += 256;
			}

			t_in += 2;

			// A code word with a high byte from 0x84 to 0x87 advances ((b1 - 0x84) << 8) + b0
			// blocks. For example, 0x85 and 0x02 give 258 blocks, wrapping to the next block row
			// at the width.
			if (b1 >= 0x84 & b1 <= 0x87) {
				// skip
				skip = ((b1 - 0x84) << 8) + b0;
				while (skip > 0) {
					skip -= 1;
					x += 4;
					if (x >= width) {
						y -= 4;
						x = 0;
					}
				}

				// The skip loop has already moved x and y, so continue skips the step below and
				// goes to the loop test.
				continue;
			} else if (b1 < 0x80) {
				if (t_in + 4 > v_siz) {
					break;
				}

				// Worked out once for the whole block, so a block that does not fit still has its
				// bytes used up but writes nothing.
				bool inside = block_fits (to, x, y, width);
				col0 = bytes_to_int (from [t_in], from [t_in + 1]);
				col1 = bytes_to_int (from [t_in + 2], from [t_in + 3]);

				// Bit 15 of the first colour selects eight colours. Bytes 0-7 cover rows y and y -
				// 1 and bytes 8-15 rows y - 2 and y - 3. to_argb drops the marker bit.
				if ((col0 & 0x8000) == 0x8000) {
					if (t_in + 16 > v_siz) {
						break;
					}

					int col2 = bytes_to_int (from [t_in + 4], from [t_in + 5]);
					int col3 = bytes_to_int (from [t_in + 6], from [t_in + 7]);
					off = y * width + x;
					if (inside) {
						cram8c4 (to, off, c0, col1, col3, col0, col2, width);
					}
					col0 = bytes_to_int (from [t_in + 8], from [t_in + 9]);
					col1 = bytes_to_int (from [t_in + 10], from [t_in + 11]);
					col2 = bytes_to_int (from [t_in + 12], from [t_in + 13]);
					col3 = bytes_to_int (from [t_in + 14], from [t_in + 15]);
					off = (y - 2) * width + x;
					if (inside) {
						cram8c4 (to, off, c1, col1, col3, col0, col2, width);
					}
					// Together with the 4 added below, an eight-colour block uses 16 colour bytes.
					t_in += 12;
				} else if (inside) {
					off = y * width + x;
					cram8c2 (to, off, c0, col1, col0, width);
					off = (y - 2) * width + x;
					cram8c2 (to, off, c1, col1, col0, width);
				}

				t_in += 4;
			} else {
				// Any other code word is itself the block's single colour. For example, 0x83FF
				// gives red 0 and green and blue 248.
				col = ((b1) << 8) + b0;
				int colour = to_argb (col);
				off = (y - 3) * width + x;
				if (block_fits (to, x, y, width)) {
					cram8c1 (to, off, colour, width);
				}
			}

			// Every kind of block except a skip moves one block right and wraps to the next block
			// row at the width.
			x += 4;

			if (x >= width) {
				y -= 4;
				x = 0;
			}
		} while (t_in < v_siz && y >= 0);
	}//decode_msvc
}

/// <summary>
/// Decodes a QOI file into opaque ARGB pixels in rgb.
/// </summary>
public class Qoi
{
	public int bmhd_w;	
	public int bmhd_h;		
	public int bmhd_d;		

	// text
	public string bmhd_comp_txt = "Compressed";
	public const string bmhd_type = "Quite Okay Image (QOI)";

	// Colours
	public int[] rgb;

	private struct my_rgba
	{
		public byte r;
		public byte g;
		public byte b;
		public byte a;
	}

	/// <summary>
	/// Colour index table with 64 slots, filled by cache_add and read by index ops.
	/// </summary>
	private my_rgba[] cache = new my_rgba[64];

	private void cache_add (byte r, byte g, byte b, byte a)
	{
		// Hash for the slot. The start colour (0, 0, 0, 255) gives 255 * 11 % 64 = 53.
		int index = (r * 3 + g * 5 + b * 7 + a * 11) % 64;
		cache [index].r = r;
		cache [index].g = g;
		cache [index].b = b;
		cache [index].a = a;
	}

	/// <summary>
	/// Returns true only when decoding finishes without an exception. A truncated or malformed file
	/// ends up in the catch, for example by indexing past input, and returns false.
	/// </summary>
	public bool load (string fn)
	{
		bool ok = false;

		try {
			if (File.Exists (fn)) {
				byte[] input = File.ReadAllBytes (fn);
				// Width and height are big-endian 32-bit values, so the bytes are passed in
				// reverse order.
				int qw = Utils.swp (input [7], input [6], input [5], input [4]);
				int qh = Utils.swp (input [11], input [10], input [9], input [8]);
				int ch = input [12];
				Console.WriteLine ("--> File Size {0}", input.Length);
				Console.WriteLine ("--> Dimensions  : {0} x {1}", qw, qh);
				Console.WriteLine ("--> Depth  : {0} bit", ch * 8);
				string magic;
				magic = "" + (char)input [0] + (char)input [1] + (char)input [2] + (char)input [3];

				if (magic != "qoif") {
					Console.WriteLine ("This does not look like a valid QOI file...");
					bmhd_comp_txt = "Invalid QOI header";
					return false;
				}

				if (qw <= 0 || qh <= 0 || (long)qw * qh > int.MaxValue) {
					Console.WriteLine ("These dimensions do not seem right...");
					bmhd_comp_txt = "Invalid QOI dimensions";
					return false;
				}

				bmhd_w = qw;
				bmhd_h = qh;
				bmhd_d = ch * 8;
				rgb = new int[bmhd_w * bmhd_h];
				my_rgba[] my_img = new my_rgba[qw * qh];
				int ci = 0;
				// Ops start after the 14-byte header, which ends with the channel count and a
				// colour space byte that is not used.
				int ni = 14;
				my_rgba px;
				px.r = 0;
				px.g = 0;
				px.b = 0;
				// Decoding starts from opaque black, as the format requires.
				px.a = 255;

				do {
					int run = 0;
					bool set_pixel = false;
					byte tag = input [ni++];

					switch (tag) {
					// 254 and 255 are checked first because their top two bits are 11, which would
					// otherwise read as a run.
					case 254:
						px.r = input [ni++];
						px.g = input [ni++];
						px.b = input [ni++];
						set_pixel = true;
						break;

					case 255:
						px.r = input [ni++];
						px.g = input [ni++];
						px.b = input [ni++];
						px.a = input [ni++];
						set_pixel = true;
						break;
					}

					if (!set_pixel) {
						byte tag_byte = tag;
						tag = (byte)((tag & 0xc0) >> 6);
						int index = 0;

						switch (tag) {
						case 0:
							// The result is a 6-bit value, so the range test always passes.
							index = tag_byte & 0x3f;

							if (index >= 0 && index <= 63) {
								px.r = cache [index].r;
								px.g = cache [index].g;
								px.b = cache [index].b;
								px.a = cache [index].a;
							}

							break;

						case 1:
							// Each 2-bit difference is stored with a bias of 2. Byte arithmetic
							// wraps, so a stored 0 adds 254, which is -2 mod 256. For example,
							// 0b01_11_10_01 gives +1, 0 and -1.
							byte diff_r = (byte)((tag_byte & 0x30) >> 4);
							byte diff_g = (byte)((tag_byte & 0x0c) >> 2);
							byte diff_b = (byte)(tag_byte & 0x03);
							diff_r -= 2;
							diff_g -= 2;
							diff_b -= 2;
							px.r += diff_r;
							px.g += diff_g;
							px.b += diff_b;
							break;

						case 2:
							byte next = input [ni++];
							// Green has a bias of 32, and red and blue are stored relative to
							// green with a bias of 8. For example, tag 0x90 with next byte 0x88
							// gives dg = -16, dr = -16 and db = -16.
							int dg = (tag_byte & 0x3f) - 32;
							int dr = ((next & 0xf0) >> 4) + dg - 8;
							int db = (next & 0x0f) + dg - 8;
							px.r += (byte)dr;
							px.g += (byte)dg;
							px.b += (byte)db;
							break;

						case 3:
							// A run stores its length minus 1. A stored 0 falls through to the
							// single-pixel path below, which has the same effect.
							run = tag_byte & 0x3f;
							break;

						default:
							Console.WriteLine ("Unknown tag! {0}", tag);
							break;
						}
					}

					// Copies the current pixel run + 1 times, stopping at the image end. The cache
					// is not updated for these pixels.
					if (run > 0) {
						for (int n = 0; n < run + 1 && ci < my_img.Length; n++) {
							my_img [ci].r = px.r;
							my_img [ci].g = px.g;
							my_img [ci].b = px.b;
							my_img [ci].a = px.a;
							ci++;
						}
					} else {
						// Every pixel that is not part of a run, including one fetched by index,
						// is hashed back into the cache.
						cache_add (px.r, px.g, px.b, px.a);
						my_img [ci].r = px.r;
						my_img [ci].g = px.g;
						my_img [ci].b = px.b;
						my_img [ci].a = px.a;
						ci++;
					}
				} while (ci < qw * qh && ni < input.Length);

				ci = 0;
			
				for (int j = 0; j < qh; j++) {
					for (int i = 0; i < qw; i++) {
						// Alpha is decoded but dropped here; every output pixel gets alpha 0xFF.
						rgb [ci] = (-16777216) + (my_img [ci].r << 16) + (my_img [ci].g << 8) + my_img [ci].b;
						ci++;
					}
				}

				ok = true;
			}
		} catch (Exception z) {
			// Any exception ends up here, so callers get false instead of an exception.
			Console.WriteLine ("Exception {0}", z);
		}

		return ok;
	}//load
}
