/*
 * Plain holder for an image's id, name, type, position and sizes.
 */
using System;

namespace obrenex
{
    public class Image
    {
        public String id;
        public String name;
        public String type;
        public int x, y, width, height, origwidth, origheight;
    }
}
