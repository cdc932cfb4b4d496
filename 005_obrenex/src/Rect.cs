/*
 * Holds a rectangle's position, size, foreground colour and pen width.
 */
namespace obrenex{
	public class Rect{
		public int x=0;
		public int y=0;
		public int width=0;
		public int height=0;
		public string fgcolor;
		public int pen=1;
	}
}
