/*
 * Decodes two-bit-per-pixel images, either from a cvim file through load or frame by frame for Cvc
 * after direct_init sizes it. A payload is expanded by one of three decoders into a packed byte
 * buffer, and cydraw turns that buffer into opaque ARGB values in rgb using a fixed four-shade
 * palette.
 */
using System;

public class Cvd1
{
	public int bmhd_w = 0;
	public int bmhd_h = 0;
	public const string bmhd_type = "Melrefen Video Image";
	public string bmhd_comp = "";
	public int bmhd_d = 2;
	
	public int[] rgb;
	
	/// <summary>
	/// Joins a low byte and a high byte into a 16-bit value: byte_swap(0x40, 0x01) gives 0x140,
	/// which is 320.
	/// </summary>
	public static int byte_swap(byte a, byte b)
	{
		int aa,bb;
		aa = a;
		bb = b;
		
		if(aa<0)aa+=256;
		if(bb<0)bb+=256;
		
		return(aa+(bb<<8));
	}

	//used to draw picture based on image data in "ina"
	public void cydraw(byte []ina)
	{
		int xres = bmhd_w;
		int yres = bmhd_h;	
		int a,b,c,d;
		int x,y;
		// The lowest two bits of a byte are the rightmost of its four pixels and the highest two
		// the leftmost: 0xE4 (binary 11 10 01 00) gives palette entries 3, 2, 1, 0 from left to
		// right. Only xres/4 bytes are read per row, so when width is not a multiple of 4 the last
		// columns are not written.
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
	//load CVI file.
	public bool load(string fn)
	{
		bool ok = false;
		
		if(System.IO.File.Exists(fn))
		{	
			using (System.IO.Stream sr = System.IO.File.OpenRead(fn))
			{
				byte []header = new byte[20];
				sr.ReadExactly(header);
				
				String id = ""+(char)header[0]+(char)header[1]+(char)header[2]+(char)header[3];
				if(id!="cvim")
				{
					Console.WriteLine("Incorrect CVI header...");
					return ok;
				}
				
				// Width and height sit in bytes 4-7 with the high byte first, encoding in 12-13,
				// payload length in 18-19.
				bmhd_w = byte_swap(header[5], header[4]);
				bmhd_h = byte_swap(header[7], header[6]);
				rgb = new int[bmhd_w*bmhd_h];
				
				int encoding_used = byte_swap(header[13], header[12]);
				
				Console.WriteLine("Res: "+bmhd_w.ToString()+" x "+bmhd_h.ToString());
				byte []length_dict = new byte[4];
				length_dict[0] = header[14];
				length_dict[1] = header[15];
				length_dict[2] = header[16];
				length_dict[3] = header[17];
				
				int length_pack = byte_swap(header[19], header[18]);
				
				Console.WriteLine("Bytes: "+length_pack.ToString());
				byte []pack = new byte[length_pack];
				sr.ReadExactly(pack);
				sr.Close();
				
				byte []indat = new byte[bmhd_w*bmhd_h];
				
				switch(encoding_used)
					{
						case 0:
							bmhd_comp = "Uncompressed";
							Console.WriteLine(bmhd_comp);
							Array.Copy(pack, indat, Math.Min(pack.Length, indat.Length));
							cydraw(indat);
							break;
						case 1:
							bmhd_comp = "Run Length Encoded";
							Console.WriteLine(bmhd_comp);
							rle_cv1(pack, indat);
							cydraw(indat);
							break;
						case 2:
							bmhd_comp = "Delta";
							Console.WriteLine(bmhd_comp);
							// Delta data writes only changed bytes, so the canvas is first filled
							// with header byte 14 and skipped regions keep it.
							for(int x=0; x<indat.Length; x++){indat[x] = length_dict[0];}
							dec1_cv1(pack, indat);
							cydraw(indat);
							break;
						case 3:
							bmhd_comp = "Delta II";
							Console.WriteLine(bmhd_comp);
							dec2_cv1(pack, indat);
							cydraw(indat);
							break;
					}
				
				ok = true;
			} //create filestream
		}  //file exists
		return ok;		
	}
	
	public void direct_init(int w, int h)
	{
		bmhd_h = h;
		bmhd_w = w;
		rgb = new int[w*h];
	}
	
	public void rle_cv1(byte[] inp, byte[] outa)
	{
		byte chr;
		int cnt;
		int xptr=0;
		// Input is (count, value) pairs: 3,7,2,9 yields 7,7,7,9,9. Output stops at the buffer end
		// and a trailing odd byte is ignored.
		for(int ptr=0; ptr+1<inp.Length; ptr+=2)
		{
			cnt = inp[ptr];
			chr = inp[ptr+1];
			for(int count=0; (count<cnt)&&(xptr<outa.Length); count++)
			{
				outa[xptr] = chr;
				xptr++;
			}
		}
	}
	
	public void dec1_cv1(byte[] inp, byte[] outa)
	{
		int cz;
		int inpptr = 0;
		int outptr = 0;		
		while(inpptr < inp.Length)
		{
			// A signed control byte n >= 0 writes the next single byte n times, then consumes it;
			// n < 0 skips -n output bytes unchanged. Example: 2,5,0xFE,1,8 gives 5,5, skips 2,
			// then 8.
			cz = (sbyte)inp[inpptr]; inpptr++;
			if(cz >= 0)
			{
				for(int i=0; (i<cz)&&(inpptr<inp.Length)&&(outptr<outa.Length); i++)
				{
					outa[outptr] = inp[inpptr];
					outptr++;
				}
				inpptr++;
			}
			else
			{
				outptr -= cz;
			}
		}
	}
	
	public void dec2_cv1(byte[] inp, byte[] outa)
	{
		int cz;
		int inpptr = 0;
		int outptr = 0;		
		while(inpptr < inp.Length)
		{
			// Unlike dec1_cv1, n >= 0 copies the next n bytes literally: 2,4,6,0xFD gives 4,6 then
			// skips 3.
			cz = (sbyte)inp[inpptr]; inpptr++;
			if(cz >= 0)
			{
				for(int i=0; (i<cz)&&(inpptr<inp.Length)&&(outptr<outa.Length); i++)
				{
					outa[outptr] = inp[inpptr];
					outptr++;
					inpptr++;
				}
			}
			else
			{
				outptr -= cz;
			}
		}
	}
} // Class
