/*
 * Describes a raw image buffer by width, height, a pointer stored as an int, and its length.
 */
using System;

namespace Masslets.ImageProcess
{
	public struct  IMAGEMSG
	{
		public int width,height,pdata,length;
		public IMAGEMSG(int w, int h, int p, int l)
		{
			width= w;
			height=h;
			 pdata=p;
			length =l;
		}

		public IMAGEMSG(int w, int h, IntPtr p, int l)
		{
			width= w;
			height=h;
			pdata= (int)p;
			length =l;
		}
	}
}
