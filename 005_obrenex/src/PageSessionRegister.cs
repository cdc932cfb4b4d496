/*
 * Maps ASP.NET session IDs to that session's page object in one Hashtable; both registerSession
 * overloads store under the same key space, and each getter casts the stored object back to the
 * type it names.
 */
using System;
using System.Collections;
using System.Threading;
using System.Web;
using obrenex;
/// <summary>
/// Summary description for SessionRegister.
/// </summary>
public class SessionRegister
{
  static public UniLog uLog;
  public Hashtable m_sessionRegister;
  public Hashtable retryList;
  public Thread maintainRetriesThread;

  public SessionRegister()
  {
    m_sessionRegister = new Hashtable();
    retryList = new Hashtable();
  }

  public void removeSession(string sessionId)
  {
    m_sessionRegister.Remove(sessionId);
  }

  public void registerSession(string sessionId, udn_fenvodex us)
  {
    // Hashtable.Add throws ArgumentException if the ID is already registered.
    m_sessionRegister.Add(sessionId, us);
  }

  public void registerSession(string sessionId, obrenex.udn_fenvodex_support us)
  {
    m_sessionRegister.Add(sessionId, us);
  }

  public Boolean sessionRegistered(string sessionId)
	{
    return m_sessionRegister.ContainsKey(sessionId);		
	}
  
  public udn_fenvodex getSession_udn_fenvodex(string sessionId)
  {
    // A missing ID gives null; an entry of the other page type throws InvalidCastException.
    udn_fenvodex result = (udn_fenvodex)m_sessionRegister[sessionId];
    return result;
  }

  public obrenex.udn_fenvodex_support getSession_udn_fenvodex_support(string sessionId)
	{
	  obrenex.udn_fenvodex_support result = (obrenex.udn_fenvodex_support)m_sessionRegister[sessionId];
	  return result;
	}
} //end SessionRegister
