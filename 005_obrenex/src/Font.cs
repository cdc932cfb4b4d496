/*
 * Plain holder for a font's id, name, size and style flags.
 */
using System;

namespace obrenex
{
    public class Font
    {
        public String id;
        public String name="Times";
        public int size=10;
        public bool bold=false, italic=false, underline=false;
    }
}
