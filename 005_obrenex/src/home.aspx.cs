/*
 * Defines a plain data holder for positioned, styled text, and a section class that creates two
 * dpdb objects on construction.
 */
namespace obrenex {
    public class Text
    {
        public string id;
        public string font;
        public int x;
        public int y;        
        public int width;
        public int height;
        public string fgcolor;
        public string bgcolor;
        /// <summary>
        /// text and align start empty; the other string fields default to null.
        /// </summary>
        public string text = "";
        public string align = "";
        public string link;
        public bool logic;        
    }

   public class dpsection {
        public dpdb s;
        public dpdb r;
        /// <summary>
        /// Both fields are filled here, so neither is null after construction.
        /// </summary>
        public dpsection() { s = new dpdb(30, 30); r = new dpdb(50, 500); }
    }
}
