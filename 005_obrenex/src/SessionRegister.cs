using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Runtime.CompilerServices;

namespace obrenex
{
    /*------------------------- SessionRegister -----------------------------*/
    /// <summary>
    /// This class implements functionality to help users handling sessions between the client
    /// and the ios server. A session contains communication contexts.
    /// To make the communication interchangable without the user having to specify a sesion identifer
    /// a session identifier is provided by the <code>FenbezoData</code> class, also called the
    /// client data object. See that class for more details.
    /// </summary>   
    public class SessionRegister
    {
        public Hashtable reg;
        public SessionRegister()
        {
            reg = new Hashtable();
        }

        public SessionRegister(int initialCapacity)
        {
            reg = new Hashtable(initialCapacity);
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void addSession(String id, DateTime starttime)
        {
            reg.Add(id, starttime);
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void addSession(udn_fenvodex up, String id, DateTime starttime)
        {
            reg.Add(id, starttime);
            reg.Add(id + "udn_fenvodex", up);
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void removeSession(String id)
        {
            reg.Remove(id + "udn_fenvodex");
            reg.Remove(id);
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public udn_fenvodex getSession_udn_fenvodex(String id)
        {
            return (udn_fenvodex)reg[id + "udn_fenvodex"];
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public bool containsSession(String id)
        {
            return reg.ContainsKey(id);
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public DateTime getCreationTime(String sessid)
        {
            return (DateTime)reg[sessid];
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public ICollection sessIds()
        {
            return reg.Keys;
        }
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public bool hasExpired(String sessid, int timeout)
        {
            try
            {
                if (!containsSession(sessid))
                {
                    return true;
                }
                else if (((DateTime)reg[sessid]).AddMinutes(timeout) < DateTime.Now)
                {
                    removeSession(sessid);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                udn_fenvodex.uLog.Log("X", "Fel i sessionsregistret. " + e.Message);
                return true;
            }
        }
    }
}
