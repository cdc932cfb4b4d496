using System;
using System.Collections;
using System.Web;
using System.Web.Security;

namespace obrenex
{
    /*------------------------- dpdb -----------------------------*/
    /// <summary>
    /// This class implements a two-part description/data object.
    /// </p> 
    /// An object of class dpdb is just one container for a header of a very generic kind. A dpdb object will contain
    /// a list of descriptor names and a corresponding list of data separated into params of lists of corresponding data objects
    /// in a 1:1 relation.
    /// <p>
    /// The class was originally conceived as an object containing a header of <code>String</code> nature.
    /// It may contain any type of object and is a very flexible header object; the object is of basic 
    /// nature organised as <code>ArrayLists</code>.
    /// <p>
    /// It is used for <code>HttpRequests</code>, <code>Fenbezo REST</code>, <code>TCP/HTML requests</code> and 
    /// dynamic <code>SQL based</code> header parts of replies.
    /// All these generic request types to the proxy are based on ASCII string parameters (data) separated by #10 
    /// as header + '#' + '#' +
    /// final data part.
    /// The String object is then converted to a byte array for transport to the ios proxy.
    /// </summary>   
    public class dpdb
    {
        //---- Public data ----
        /// <summary>
        /// This is an <code>ArrayList</code> and contains the names (also known as tags) of the
        /// corresponding <code>ArrayList</code> called m_Data in this object.
        /// </summary>
        public ArrayList m_Desc;

        /// <summary>
        /// This is an <code>ArrayList</code> and contains the data part corresponding to the 
        /// <code>ArrayList</code> called m_Desc in this object.
        /// </summary>
        public ArrayList m_Data;

        //---- Protected data ----
        /// <summary>
        /// This is the internal index into the ArrayLists; it can be used to iterate through all elements
        /// using firsttag() and nexttag()
        /// </summary>
        protected int m_ix;

        //----------------------------------------------------------------------------
        /// <summary>
        /// Constructor; the parameters are the initial capacity of the two <code>ArrayLists</code>.
        /// The lists may grow as desribed for class ArrayList (see Javadoc for the class <code>ArrayList</code>).
        /// @param iMaxDesc
        /// 			int; capacity of m_Desc. This list contains names of data corresponding to m_Data list.
        /// @param iMaxData
        /// 			int; capacity of m_Data; grow factor of capacity is same as for m_Desc.
        /// </summary>
        public dpdb(int iMaxDesc, int iMaxData)
        {
            m_Desc = new ArrayList(iMaxDesc);
            m_Data = new ArrayList(iMaxData);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Adds an element to the m_Desc <code>AraryList</code>.
        /// </summary>
        public void addDesc(String sName)
        {
            m_Desc.Add(sName);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Adds an element to the m_Data <code>AraryList</code>.
        /// </summary>
        public void addData(String sData)
        {
            m_Data.Add(sData);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Combines addDesc(sName) and addData(sData).
        /// @param sName
        /// 			String; descriptor<p>
        /// @param sData
        /// 			String;the value of name
        /// </summary>
        public void add(String sName, String sData)
        {
            addDesc(sName);
            addData(sData);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Trims the length of the two <code>AraryLists</code> to current size.
        /// </summary>
        public void trim()
        {
            m_Desc.TrimToSize();
            m_Data.TrimToSize();
        }

        //----------------------------------------------------------------------------
        public int count()
        {
            if (m_Desc.Count == 0)
                return 0;
            return m_Data.Count / m_Desc.Count;
        }
        //----------------------------------------------------------------------------
        /// <summary>
        /// Sets the first index into m_Desc and then calls get(String sName, int iIndex)
        /// Returns the empty string "" to allow the results to be used directly in string concatenation etc.
        /// @param sName
        /// 			String; descriptor<p>
        /// 
        /// </summary>
        public String get(String sName)
        {
            return get(sName, 0);
        }

        //----------------------------------------------------------------------------
        /// <summary>
        ///  Finds the data corresponding to key (sName) and index (iIndex). Returns the empty string "" to allow the results to be used 
        /// directly in string concatenation etc.
        /// @param sName
        /// 			String; descriptor name
        /// @param iIndex
        /// 			int; searched for index
        /// 
        /// </summary>
        public String get(String sName, int iIndex)
        {
            int ix;
            ix = m_Desc.IndexOf(sName);
            if (ix < 0)
                return "";
            int ix2 = (iIndex * m_Desc.Count) + ix;
            if (ix2 >= m_Data.Count)
                return "";
            return (String)m_Data[ix2];
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets one descriptor=value in the header pair by using the 0-based index ix
        /// and the return value from one call of firsttag() and zero or more calls of nexttag().
        /// @return String; descriptor and value in pair form "descriptor=value"
        /// </summary>
        public String gettag(int ix)
        {
            int iSize = m_Desc.Count;
            if (iSize == 0)
                return null;
            if (ix >= m_Data.Count)
                return null;
            return (String)m_Desc[ix % iSize] + "=" + (String)m_Data[ix];
        }

        public int findBeginsWith(int ix, String sPattern)
        {
            int iSize = m_Desc.Count;
            if (iSize == 0)
                return -1;

            int iMax = m_Data.Count;
            while (ix < iMax)
            {
                String s = (String)m_Desc[ix % iSize];
                if (s.StartsWith(sPattern))
                    return ix;
                ix++;
            }
            return -1;
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Prepares to get the first descriptor/tag in the two containers. This function is optional and meant to simplify
        /// iterative access to the descriptors and the corresponding data.
        /// Sets m_ix to o and calls nexttag()
        /// </summary>
        public int firsttag()
        {
            m_ix = 0;
            return nexttag();
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// Gets the the index to the next descriptor element in header object; you need to call firsttag() before
        /// calling this function. This function is optional and meant to simplify iterative access to the descriptors and 
        /// and an index to the corresponding data element
        /// </summary>
        public int nexttag()
        {
            int iSize = m_Desc.Count;
            if (iSize == 0)
                return -1;
            if (m_ix >= m_Data.Count)
                return -1;

            return m_ix++;
        }
    }
}
