/*
 * Builds a LayerLayout from layout XML through three callbacks that a parser calls in document
 * order: startElement, characters and endElement. FONT, RECT, LINE and DATA elements are complete
 * at their start tag and are added at once. TEXT and IMAGE are started, collect character data,
 * and are added only at their end tag. The lists are created by the FONTBLOCK and LAYOUTDATA start
 * tags, so those elements must come before the items that fill them. m_charBuff must have been
 * created by a TEXT or IMAGE start before characters is called.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;

namespace obrenex {

	//-----------------------------------XMLLayoutHandler------
         /// <summary>
         /// This class is used when reading an XML- reply from Fenbezo and transforming it into a
         /// layed out PDF with the iTextsharp-library. The xml-file and corresponding layo-file is parsed with a SAXParser.
         /// Meta data stored in the main class, Layout, can now be accessed to create the PDF.
         /// This reply is called when the client requests a layout (for instance, print layout for an order or invoice). 
        /// </summary>

       public class XMLLayoutHandler
       {
       		/// <summary>
       		/// The result of the parse; callers read it after the last callback.
       		/// </summary>
       		public LayerLayout m_layout;
       		private LDProcessor m_ldp;
       		private String m_sessionId;
    		/// <summary>
    		/// m_font, m_text, m_rect and m_image hold the element being filled while its callbacks
    		/// run.
    		/// </summary>
    		private Font m_font;
    		private Text m_text;
    		private Rect m_rect;
    		private Image m_image;
    		/// <summary>
    		/// Collects character data from a TEXT or IMAGE start tag up to its end tag. It is
    		/// replaced at each TEXT and IMAGE start.
    		/// </summary>
    		StringBuilder m_charBuff;
    		
    		//----------------------------------------------------
            public XMLLayoutHandler(String sessionId, LDProcessor ldp)
            {
            	m_layout = new LayerLayout();
            	m_sessionId = sessionId;
            	m_ldp = ldp;
            }

            //----------------------------------------------------
            public void startElement(String namespaceURI, String sName, String qName, XmlAttributeCollection attrs)
            {
            	String eName;
            	if (qName.Equals("LAYOUT")){
            		// The name is lower-cased; a missing name attribute makes GetNamedItem return
            		// null, and reading Value then throws.
            		String name = attrs.GetNamedItem("name").Value.ToLower();
            		//pmSGTABMTRH
            		if (name.Length >= 6){//system reply name..
            			// A name of six or more characters is reduced to its characters at
            			// positions 2 to 5, so "xxabcdyy" becomes "abcd".
            			name = name.Substring(2,4);
            		}
           			m_layout.name = name;
            	}
            	else if (qName.Equals("FONTBLOCK")){
           			// A repeated FONTBLOCK replaces any fonts already collected.
           			m_layout.fontblock = new ArrayList(50);
            	}
            	else if (qName.Equals("FONT")){
            		m_font = new Font();
            		// Attribute names must match exactly, including case; others are ignored. A
            		// non-numeric size makes int.Parse throw.
            		for (int i=0; i < attrs.Count; i++){
            			eName = attrs.Item(i).Name;
            			if (eName.Equals("id"))
            				m_font.id = attrs.Item(i).Value;
            			else if (eName.Equals("name"))
            				m_font.name = attrs.Item(i).Value;
            			else if (eName.Equals("size"))
            				m_font.size = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("bold")){
							// Bold is true only when the value begins with 'y' or 'Y', so "yes"
							// sets it and "no" or an empty value clears it.
							if (attrs.Item(i).Value.StartsWith("y") 
            					|| attrs.Item(i).Value.StartsWith("Y"))
								m_font.bold = true;
							else m_font.bold = false;
						}
						else if (eName.Equals("italic")){
							if (attrs.Item(i).Value.StartsWith("y") 
								|| attrs.Item(i).Value.StartsWith("Y")){
								udn_fenvodex.uLog.Log("parseLayout, italic font, id:" + m_font.id);
								m_font.italic = true;
								}
							else m_font.italic = false;
						}
						else if (eName.Equals("underline")){
							if (attrs.Item(i).Value.StartsWith("y") 
            					|| attrs.Item(i).Value.StartsWith("Y"))
								m_font.underline = true;
							else m_font.underline = false;
						}
            		}
            		m_layout.fontblock.Add(m_font);
            	}
            	else if (qName.Equals("LAYOUTDATA")){
            		// Both lists are recreated here, so RECT, TEXT, IMAGE and DATA must follow
            		// this tag.
            		m_layout.fixedLayout = new ArrayList(50);
            		m_layout.userLayout = new ArrayList(50);			
            	}
            	else if (qName.Equals("TEXT")){
            		m_text = new Text();
            		m_charBuff = new StringBuilder();
            		for (int i=0; i < attrs.Count; i++){
            			eName = attrs.Item(i).Name;
            			if (eName.Equals("x"))
            				m_text.x = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("y"))
            				m_text.y = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cx"))
            				m_text.width = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cy"))
            				m_text.height = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("font"))
            				m_text.font = attrs.Item(i).Value;
            			else if (eName.Equals("align"))
            				m_text.align = attrs.Item(i).Value;
						else if (eName.Equals("fgcolor"))
							m_text.fgcolor = attrs.Item(i).Value;
						else if (eName.Equals("bgcolor"))
							m_text.bgcolor = attrs.Item(i).Value;
						else if (eName.Equals("link"))
							m_text.link = attrs.Item(i).Value;
            		}
            	}
            	else if (qName.Equals("RECT") || qName.Equals("LINE")){
            		m_rect = new Rect();
            		for (int i=0; i < attrs.Count; i++){
            			eName = attrs.Item(i).Name;
            			if (eName.Equals("x"))
            				m_rect.x = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("y"))
            				m_rect.y = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cx"))
            				m_rect.width = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cy"))
            				m_rect.height = int.Parse(attrs.Item(i).Value);
						else if (eName.Equals("fgcolor"))
							m_rect.fgcolor = attrs.Item(i).Value;
						else if (eName.Equals("pen"))
							m_rect.pen = int.Parse(attrs.Item(i).Value);
            		}
            		// RECT and LINE fill the same Rect type and are added at their start tag;
            		// nothing records which of the two it was.
            		m_layout.fixedLayout.Add(m_rect);
            	}
            	else if (qName.Equals("IMAGE")){
					// One time value is taken per IMAGE element and appended to its name.
					DateTime dt = DateTime.Now;
            		m_image = new Image();
            		m_charBuff = new StringBuilder();
            		for (int i=0; i < attrs.Count; i++){
            			eName = attrs.Item(i).Name;
            			if (eName.Equals("x"))
            				m_image.x = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("y"))
            				m_image.y = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cx"))
            				m_image.width = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cy"))
            				m_image.height = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("ox"))
            				m_image.origwidth = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("oy"))
            				m_image.origheight = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("name")){
                            if (attrs.Item(i).Value.IndexOf("\\") != -1){
                                // Only the part after the last backslash is kept, then the time of
                                // day is appended, so "c:\pics\logo.gif" becomes "logo.gif"
                                // followed by the time.
                                m_image.name = attrs.Item(i).Value.Substring(attrs.Item(i).Value.LastIndexOf("\\")+1) + dt.TimeOfDay;
                            }
                            else{
                                m_image.name = attrs.Item(i).Value + dt.TimeOfDay;
                            }
            			}
            			else if (eName.Equals("type"))
            				m_image.type = attrs.Item(i).Value;
            		}
            	}
            	else if (qName.Equals("DATA")){
            		// DATA fields get no character buffer; they are added to userLayout at their
            		// start tag, apart from the fixed items.
            		m_text = new Text();
            		for (int i=0; i < attrs.Count; i++){
            			eName = attrs.Item(i).Name;
            			if (eName.Equals("id"))
            				m_text.id = attrs.Item(i).Value;
            			else if (eName.Equals("x"))
            				m_text.x = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("y"))
            				m_text.y = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cx"))
            				m_text.width = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("cy"))
            				m_text.height = int.Parse(attrs.Item(i).Value);
            			else if (eName.Equals("font"))
            				m_text.font = attrs.Item(i).Value;
            			else if (eName.Equals("align"))
            				m_text.align = attrs.Item(i).Value;
						else if (eName.Equals("fgcolor"))
							m_text.fgcolor = attrs.Item(i).Value;
						else if (eName.Equals("bgcolor"))
							m_text.bgcolor = attrs.Item(i).Value;
						else if (eName.Equals("link"))
							m_text.link = attrs.Item(i).Value;
						// This test runs for every attribute, outside the else-if chain. A type of
						// "L" in any case sets logic; the type value is not stored otherwise.
						if ( (eName.Equals("type")) && (attrs.Item(i).Value != null && attrs.Item(i).Value.ToUpper().Equals("L")) ) {
							m_text.logic = true;
						}
            		}
            		m_layout.userLayout.Add(m_text);
            	}
            }
            
            //----------------------------------------------------
            public void endElement(String uri, String localName, String qName)
            {
            	if ("TEXT".Equals(qName)){
            		// The collected characters become the text, and the item goes into
            		// fixedLayout.
            		m_text.text = m_charBuff.ToString();
            		m_layout.fixedLayout.Add(m_text);
            	}
            	else if ("IMAGE".Equals(qName)){
            		// Any characters collected for the image are not read.
            		m_layout.fixedLayout.Add(m_image);
            	}
            }
            
            //----------------------------------------------------
            public void characters(char[] ch, int start, int length)
            {
                // new String(ch) copies the whole array before the slice from start for length
                // characters is appended.
                m_charBuff.Append(new String(ch).Substring(start, length));
            }
       }
}
