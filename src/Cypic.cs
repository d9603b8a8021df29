/*
 * Loads a small two-bit-per-pixel picture into opaque ARGB values in rgb: an 8-byte header gives
 * width in byte 2 and height in byte 3, and the packed pixel bytes that follow are expanded with
 * the same four-shade palette and bit order as Cvd1.
 */
using System;
using System.IO;

public class Cypic
{
	public int bmhd_w = 0;
	public int bmhd_h = 0;
	public const string bmhd_type = "Melrefen PIC";
	public const string bmhd_comp = "Uncompressed 2bpp";
	public int bmhd_d = 2;
	public int[] rgb;

	//draw specific picture
	private void cydraw(byte []ina)
	{
		int xres = bmhd_w;
		int yres = bmhd_h;	
		int a,b,c,d;
		int x,y;
		int[] pal_4 = new int[]{16777215,12632256, 6316128, 0};
		int count = 0;
		int pos = 0;
		
		for(y=0; y<yres; y++)
		{
			for(x=0; x<xres/4; x++)
			{
				a = (ina[count]&3);
				b = (ina[count]&12)>>2;
				c = (ina[count]&48)>>4;
				d = (ina[count]&192)>>6;
				pos = 3+(x*4) + (y*bmhd_w);
				rgb[pos] = pal_4[a] + -16777216;
				
				pos = 2+(x*4) + (y*bmhd_w);
				rgb[pos] = pal_4[b] + -16777216;
				
				pos = 1+(x*4) + (y*bmhd_w);
				rgb[pos] = pal_4[c] + -16777216;

				pos = 0+(x*4) + (y*bmhd_w);
				rgb[pos] = pal_4[d] + -16777216;
				count++;
			}
		}
	}
	
	//load picture file
	public bool load(string fn)
	{
		bool ok = false;
		if(System.IO.File.Exists(fn))
		{	
			using (System.IO.Stream sr = System.IO.File.OpenRead(fn))
			{
				byte []header = new byte[8];
				sr.ReadExactly(header);			
				
				// One-byte dimensions cap pictures at 255 by 255; a 64 by 48 image reads 768 data
				// bytes.
				bmhd_w = header[2];
				bmhd_h = header[3];

				rgb = new int[bmhd_w*bmhd_h];

				Console.WriteLine("Res: "+bmhd_w.ToString()+" x "+bmhd_h.ToString());
				byte []indat = new byte[(bmhd_w*bmhd_h)/4];
				sr.ReadExactly(indat);
				sr.Close();
				cydraw(indat);
				ok = true;
			} //create filestream
		}  //file exists
		return ok;		
	} // func
	
	public void direct_init(int w, int h)
	{
		bmhd_h = h;
		bmhd_w = w;
		rgb = new int[w*h];
	}
} // Class
