using System;
using System.Collections;
using System.Web;
using System.Web.Security;

namespace obrenex
{
    /*------------------------- dp -----------------------------*/
    /// <summary>
    /// This class implements a simple but very generic and flexible data object. 
    /// A data object is a collection of section objects each of which has its own description object (of type dpdb) that 
    /// describe the current data.
    /// A section contains a body of data that is of the same type. The data is of different nature; in wtspserver the data may be
    /// of type HTML, or XML or just plain test.
    /// A section could, for instance, contain a form that defines a query for information. It could further contain data names like $10004 or the like.
    /// In other contexts a section could contain dialog objects (pull-down menues, list boxes, radio buttons and so on. 
    /// <p>
    /// In its basic form a data object has one header element and any number (0 through n) of section objects.
    /// <p> 
    /// The header object is of class dpdb and has access to all methods and properties that are defined in the dpdb class.
    /// The dp class provides a few convinience methods to make simply add(.) and get(.) calls to the header object of type dpdb.
    /// <p>
    /// Sections data object are very generic and could contain just any type of meaningfull data. Sections data objects also have name tags. 
    /// The data of a section is stored in one of the sub containers in a section object; that is either an 
    /// object of class <code>dpdb<code> (a two part data object or <code>dp</code> (a multi-part data object). The sub-container inside a
    /// section object is dependent on the nature of the data. You do not decide which type of container/sub-object to use; you use a method to do this.
    /// <p>
    /// '<strong>o</strong> For a one-part data object you use the  dpsection.s object; you may use more than one section object for structured data, but
    /// only a flat structure with no repetetive parts or security based parts.
    /// <p>
    /// '<strong>o</strong> For a two-part data object you use the dpsection.r object; this object handle data from one source combined with 
    /// data that are commonly present in all sections. A typical example would be stock quote information where a number of fields in some sections
    /// are the same for each quote, but the values will vary from quote to quote.
    /// For such a container a user may define the sub-container to be sent to the client using a name convention. The default sub-container to return is the 'data' container. This
    /// may be changed so that the returned data will be the sub-container 's', 'data' (default), 'header', the entire object, or just the header/description section(s).
    /// This is accomplished by setting the dpsection.sendSetting property (contains only values for section objects). For the main object use the sendsendSetting property.
    /// <p>. 
    /// </p>
    /// </summary>
    public class dp
    {
        //---- Public data ---
        /// <summary>
        /// This is the master header in the data object. This property is of type dpdb.
        /// </summary>
        public dpdb m_Header;
        /// <summary>
        /// A dp object contains section objects that are stored as an ArrayList for names (m_Desc) and an ArrayList for section data objects (m_Data). 
        /// Initial capacity for section names are 10; for section data as well.
        /// </summary>
        public dpdb m_Sections;

        //----------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        public dp()
        {
            m_Header = new dpdb(20, 20);
            m_Sections = new dpdb(10, 10);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Adds a descriptor name and a corrseponding data value in the header object.
        /// @param sName
        ///            String; an identifier of the data in sData.
        /// @param sData
        ///            String; data corresponding to String sName.
        ///            
        /// </summary>
        public void add(String sName, String sData)
        {
            m_Header.addDesc(sName);
            m_Header.addData(sData);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets the data value corresponding to descriptor name sName in the header object.
        /// sName is the name of the header.
        /// </summary>
        public String get(String sName)
        {
            return m_Header.get(sName);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Returns the index of the first element (tag=value) in the header (m_Header) object
        /// </summary>
        public int firsttag()
        {
            return m_Header.firsttag();
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Returns the index of the next element (tag=value) in the header (m_Header) object
        /// </summary>
        public int nexttag()
        {
            return m_Header.nexttag();
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Returns the name of the descriptor/tag element (tag=value) in the header (m_Header) object given the index ix
        /// returned by firstag() and nexttag().
        /// </summary>
        public String gettag(int ix)
        {
            return m_Header.gettag(ix);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Sets the lengths of the ArrayLists to minmum capacity for the header (m_Header) object
        /// </summary>
        public void trim()
        {
            m_Header.trim();
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Adds a new section to the section list. The new container will have the identifier sName and a new section container with initial capacities of 20/20 will be created
        /// for its data part. The returned object is of class dpsection. 
        /// </summary>
        public dpsection addSection(String sName)
        {
            dpsection sec;
            sec = new dpsection();

            m_Sections.m_Desc.Add(sName);
            m_Sections.m_Data.Add(sec);

            return sec;
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets a dpsection object given the identifier i sName.
        /// This method uses <code>ArrayList.indexOf(.)</code> to find the correct object.
        /// You may want to consider using getSectionIndex(.)/getSectionObject(.) to speed up access to sections for a dp object.
        /// </summary>
        public dpsection getSection(String sName)
        {
            int ix;
            ix = m_Sections.m_Desc.IndexOf(sName);
            if (ix < 0)
                return null;
            return (dpsection)(m_Sections.m_Data[ix]);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// You may use this method to get an index for easy access to a dpsection object. You use this method to search the
        /// section name list. If the section object is found you may instead use getSectionObject(int iIndex) to access its section
        /// object.
        /// @params sName
        ///                 String; section object identifier
        /// @returns int; index to section object (m_Sections (dpdb object)) or -1 if no section was found.
        /// </summary>
        public int getSectionIndex(String sName)
        {
            return m_Sections.m_Desc.IndexOf(sName);
        }
        //----------------------------------------------------------------------------
        /// <summary>
        /// If you know the section index you may use this method to access the section object itself. 
        /// This method uses <code>ArrayList.get(int)</code> to find the correct object.
        /// <p>
        /// Exampel:
        /// int ix = dp.getSectionIndex("TEST");
        /// dpsection sec = dp.getSectionObject(ix);
        /// or
        /// dpsection sec = dp.getSectionObject(dp.getSectionIndex("TEST"));
        /// <p> 
        /// @return dpsection; the section object
        /// </summary>
        public dpsection getSectionObject(int iIndex)
        {
            return (dpsection)(m_Sections.m_Data[iIndex]);
        }

        //-------------------------
        //--- MAIN ---
        // TEST CODE
        //-------------------------

        public static void main(String[] args)
        {
            dp tiotusen = new dp();

            /* Store header */
            tiotusen.add("fenmero.SESSION", "XYZ");
            tiotusen.trim();

            /*Store section 1*/
            dpsection TEST = tiotusen.addSection("TEST");
            System.Console.Error.WriteLine("data is " + tiotusen.get("fenmero.SESSION"));
            TEST.s.add("$10000", "tiotusen");
            TEST.s.add("$10001", "tiotusen och ett");
            TEST.s.add("$10002", "tiotusen och två");
            TEST.s.trim();

            TEST.r.addDesc("A1");
            TEST.r.addDesc("A2");

            TEST.r.addData("dataA1");
            TEST.r.addData("dataA2");
            TEST.r.addData("dataA3");
            TEST.r.addData("dataA4");
            TEST.r.addData("dataA5");
            TEST.r.addData("dataA6");
            TEST.r.trim();

            /*Store section 2*/
            TEST = tiotusen.addSection("TEST2");
            TEST.s.add("$10000", "BBBtiotusen");
            TEST.s.add("$10001", "BBBtiotusen och ett");
            TEST.s.add("$10002", "BBBtiotusen och två");
            TEST.s.trim();

            TEST.r.addDesc("A1");
            TEST.r.addDesc("A2");

            TEST.r.addData("BBBdataA1");
            TEST.r.addData("BBBdataA2");
            TEST.r.addData("BBBdataA3");
            TEST.r.addData("BBBdataA4");
            TEST.r.addData("BBBdataA5");
            TEST.r.addData("BBBdataA6");
            TEST.r.trim();

            /*Test store*/
            TEST = tiotusen.getSection("TEST2");
            System.Console.Error.WriteLine("SECT=" + TEST.s.get("$10001"));
            System.Console.Error.WriteLine("SECT=" + TEST.r.get("A1", 0));

            TEST = tiotusen.getSection("TEST");
            System.Console.Error.WriteLine("SECT=" + TEST.s.get("$10002"));
            System.Console.Error.WriteLine("SECT=" + TEST.r.get("A1", 0));

            System.Console.Error.WriteLine("SECT=" + tiotusen.getSection("TEST2").r.get("A2", 1));

            System.Console.Error.WriteLine("SECT=" + tiotusen.getSection("TEST3"));

            int iMax = 1000000;
            int iTmpix = 0;
            int iNr = 0;

            System.Console.Error.WriteLine("START " + iMax);
            System.Console.Error.Flush();

            for (int i = 0; i < iMax; i++)
            {
                if ((i % 2) == 0)
                {
                    TEST = tiotusen.getSection("TEST2");
                }
                else
                {
                    TEST = tiotusen.getSection("TEST");
                }

                TEST.r.get("A2", iTmpix++);
                if (iTmpix > 2)
                {
                    iTmpix = 0;
                }
                iNr++;
                System.Console.Error.WriteLine("" + iNr + ",");
            }

            System.Console.Error.WriteLine("STOP " + iNr);
        }
    }
}
