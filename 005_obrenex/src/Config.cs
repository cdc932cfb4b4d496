using System;
using System.Collections.Generic;
//For 'Configuration' :
using System.Configuration;
using System.Web.Configuration;

public class Config
{
    public static bool hasValue(string key)
    {
        string s = getStringValue(key);
        if (s == null || s.Length == 0)
            return false;
        return true;
    }

    /// <summary>
    /// Metoden skickar tillbaka en sträng med värdet för sökt key i web.config.
    /// </summary>
    /// <param name="key">
    /// Namnet på nyckeln i web.config  
    /// </param>
    /// <returns>En sträng med värdet för parametern. Om ingen nyckel med denna benämning finns skickas null.</returns>
    /// 
    public static string getStringValue(string key)
    {
        try
        {

            return WebConfigurationManager.AppSettings[key];
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Metoden skickar tillbaka ett heltal med värdet för sökt key i web.config.
    /// </summary>
    /// <param name="key">
    /// Namnet på nyckeln i web.config  
    /// </param>
    /// <returns>Ett heltal med värdet för parametern. Om ingen nyckel med denna benämning finns skickas 0.</returns>
    /// 
    public static int getIntValue(string key)
    {
        try
        {
            return Convert.ToInt32(WebConfigurationManager.AppSettings[key]);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Metoden skickar tillbaka ett sant/falskt värde med värdet för sökt key i web.config.
    /// </summary>
    /// <param name="key">
    /// Namnet på nyckeln i web.config  
    /// </param>
    /// <returns>En bool med värdet för parametern. Om ingen nyckel med denna benämning finns skickas false..</returns>
    /// 
    public static bool getBoolValue(string key)
    {
        try
        {
            return Convert.ToBoolean(WebConfigurationManager.AppSettings[key]);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Metoden uppdaterar värdet för sökt key i web.config eller skapar key om det inte finns sedan tidigare.
    /// </summary>
    /// <param name="key">
    /// Namnet på nyckeln i web.config  
    /// </param>
    /// <param name="value">
    /// Värdet som ska sparas för angiven key
    /// </param>
    /// 
    public static void setValue(string key, string value)
    {
        Configuration cfg = WebConfigurationManager.OpenWebConfiguration("~");
        if (cfg.AppSettings.Settings[key] == null)
        {
            cfg.AppSettings.Settings.Add(key, value);
        }
        else
        {
            cfg.AppSettings.Settings[key].Value = value;
        }
        cfg.Save(ConfigurationSaveMode.Modified);
    }

    /// <summary>
    /// Metoden tar bort angivet key med tillhörande värde från web.config.
    /// </summary>
    /// <param name="key">
    /// Namnet på nyckeln i web.config  
    /// </param>
    /// <returns> Sant/Falskt beroende på om borttagningen har gått bra eller ej. </returns>
    /// 
    public static bool removeKey(string key)
    {
        Configuration cfg = WebConfigurationManager.OpenWebConfiguration("~");
        if (cfg.AppSettings.Settings[key] != null)
        {
            cfg.AppSettings.Settings.Remove(key);
            cfg.Save();
            return true;
        }
        else return false;
    }
}
