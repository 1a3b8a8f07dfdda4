/*
 * Declares field-only classes with no behaviour: a station record that holds lists of schedule and
 * news entries, and a preferences record whose fields start with default values.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.Windows.Documents;
using System.IO.IsolatedStorage;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Microsoft.Win32;

public class ProgramInfo
{
    public string Id;
    public string Title;
    public string Host;
    /// <summary>
    /// Start and End are kept as plain text, and nothing here parses or checks them.
    /// </summary>
    public string Start;
    public string End;
    public string Description;
    public int[]  Days;
}

public class NewsInfo
{
    public string Title;
    public string Category;
    public string Body;
    public string Url;
}

public class Station
{
    public string Name;
    public string Tagline;
    public string StreamUrl;
    public string LogoPath;
    public string Website;
    public string Instagram;
    public string Whatsapp;
    public string Email;
    public string MascotPath;
    public string Facebook;
    public string Youtube;
    public string Phone;
    public string AdvertisingPhone;
    public string Address;
    public string MetadataUrl;
    public string About;
    /// <summary>
    /// Programs and News have no initializer, so they stay null until assigned and must be checked
    /// before iterating.
    /// </summary>
    public List<ProgramInfo> Programs;
    public List<NewsInfo> News;
}

public class Preferences
{
    /// <summary>
    /// Volume starts at 0.7, and nothing here enforces a range.
    /// </summary>
    public double  Volume       = 0.7;
    public string  StreamUrl    = "";
    public string  AudioOutput  = "directsound";
    /// <summary>
    /// Favorites starts as an empty list rather than null, so entries can be added right away.
    /// </summary>
    public List<string> Favorites = new List<string>();
}
