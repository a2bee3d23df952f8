/*
 * Keeps the coordinate tool's settings as observable properties and moves them to and from UTF-8
 * JSON files. The constructor gives every value a default and builds the default file path. Open,
 * with or without a dialog, parses a file into a temporary instance and copies its values in
 * through the property setters, so listeners hear about each value that actually changed. Save and
 * SaveAs write the public properties back as JSON and record the path in the application settings.
 * The current file path is shared by all four file methods and is set only by Open or SaveAs, so
 * one of them must run before Save.
 */
using Newtonsoft.Json;
using EvleTec.Properties;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace EvleTec
{
    /// <summary>
    /// Contains the current settings used by the CoordEx tool.
    /// </summary>
    public class CoordExSettingsData : INotifyPropertyChanged
    {
        /// <summary>
        /// Full path of the fallback settings file, built once in the constructor. Being private,
        /// it is never written to JSON, and CopyProperties never replaces it.
        /// </summary>
        private string m_DefaultSettingsFile;
        /// <summary>
        /// Path of the file last opened or saved. It stays null until Open or SaveAs assigns it,
        /// and loading values from a file never touches it except through those methods.
        /// </summary>
        private string m_CurrentSettingsFile;
        /// <summary>
        /// Backing fields for the properties below. The constructor writes them directly, which
        /// raises no PropertyChanged, while every later change in this class goes through the
        /// setters.
        /// </summary>
        private string layer;
        private string blockname;
        private string idtag;
        private int idonaxisprecision;
        private string codetag;
        private bool codevisible;
        private string stationonaxistag;
        private bool stationonaxisvisible;
        private string stationingstyle;
        private double stationonaxismultiplier;
        private int stationonaxisprecision;
        private double blockrefscale;
        private double tablescale;
        private string tablestylename;
        private double tabletextheight;
        private string tablecolumsorderheight;
        private string tabletitle;
        private string tableheader;
        private string tableheaderid;
        private string tableheaderx;
        private string tableheadery;
        private string tableheaderz;
        private string tableheaders;
        private string tableheaderc;
        private string tabledecimalsymbol;
        private bool gsi16swapxy;
        private string textfiledelimiter;
        private string textfilecolumnsorder;
        private string textfiledecimalsymbol;
        /// <summary>
        /// A list of possible stationing styles.
        /// </summary>
        public List<string> PosibleStationingStyles { get; set; }

        /// <summary>
        /// Json.NET also calls this constructor when it reads a file, since it is the only public
        /// one. No JSON key matches its parameter, so the directory arrives as null, and every key
        /// missing from the file keeps the default set here.
        /// </summary>
        public CoordExSettingsData(string defaultSettingsFileDirectory)
        {
            //Creates a list of possible stationing styles.
            PosibleStationingStyles = new List<string>();
            // The styles offered for StationingStyle, and the default chosen below is the first
            // entry. As a public property the list is also written into each saved file, but
            // CopyProperties never copies it, so loading a file leaves this list as built here.
            PosibleStationingStyles.Add("0+00");
            PosibleStationingStyles.Add("0+000");

            //Sets the default settings.
            layer = "Coordinates";
            blockname = "Coordinate";
            idtag = "ID";
            idonaxisprecision = 0;
            codetag = "CODE";
            codevisible = false;
            stationonaxistag = "STATION";
            stationingstyle = "0+00";
            stationonaxisvisible = false;
            stationonaxismultiplier = 1;
            stationonaxisprecision = 0;
            blockrefscale = 0.5;
            tablescale = 1;
            tablestylename = "CoordExTable";
            tabletextheight = 2;
            tablecolumsorderheight = "ID_8/S_8/X_18/Y_18/Z_11/C_9";
            tabletitle = "List of coordinates";
            tableheader = "Road axis";
            tableheaderid = "No.";
            tableheaderx = "X";
            tableheadery = "Y";
            tableheaderz = "H";
            tableheaders = "Station";
            tableheaderc = "Code";
            // Table output and text file output keep separate decimal symbols, a comma and a point
            // by default.
            tabledecimalsymbol = ",";
            gsi16swapxy = false;
            textfiledelimiter = ",";
            textfilecolumnsorder = "ID/X/Y/Z/C";
            textfiledecimalsymbol = ".";

            // The directory is joined with a literal backslash, so it should be given without a
            // trailing separator: "dir" becomes "dir\CoordExDefaultSettings.json".
            m_DefaultSettingsFile = defaultSettingsFileDirectory + "\\" + Constants.CoordExDefaultSettingsFileName + ".json";
        }
        /// <summary>
        /// User selected settings file location and copies its contents into 
        /// CoordExSettingsData.
        /// </summary>
        public void Open()
        {
            // The dialog is disposed when the using block ends, whether or not a file was chosen.
            using (OpenFileDialog Dialog = new OpenFileDialog())
            {
                Dialog.CheckFileExists = true;
                Dialog.Multiselect = false;
                Dialog.Filter = "Coordinate Extractor settings file|*.json";
                Dialog.Title = "Import Coordinate Extractor settings";
                // File.Exists returns false for a null or missing path. Before any file has been
                // opened or saved, the dialog starts in its own default folder; afterwards it
                // starts in the folder of the current file.
                if (File.Exists(m_CurrentSettingsFile))
                {
                    Dialog.InitialDirectory = Path.GetDirectoryName(m_CurrentSettingsFile);
                }

                // On Cancel nothing changes: the current path and all values stay as they were.
                if (Dialog.ShowDialog() == DialogResult.OK)
                {
                    // The path is recorded before the file is read, so it already names the chosen
                    // file even if reading or parsing then throws.
                    m_CurrentSettingsFile = Dialog.FileName;
                    using (StreamReader file = new StreamReader(m_CurrentSettingsFile, Encoding.UTF8))
                    {
                        // The parsed values go into a separate instance. This one is updated only
                        // through CopyProperties, so it keeps its event subscribers and its own
                        // paths.
                        CoordExSettingsData data = JsonConvert.DeserializeObject<CoordExSettingsData>(file.ReadToEnd());
                        // Every property is copied, so a key missing from the file resets that
                        // property here to its constructor default rather than keeping its
                        // previous value.
                        this.CopyProperties(data);
                    }
                }
            }
        }
        /// <summary>
        /// Opens a specific file and copies its contents into CoordExSettingsData.
        /// If the file does not exist, it opens the default CoordEx settings file.
        /// </summary>
        /// <param name="SettingsFile"></param>
        public void Open(string SettingsFile)
        {
            //current settings file = specific settigns file
            if (File.Exists(SettingsFile))
            {
                // An existing requested file becomes the current file.
                m_CurrentSettingsFile = SettingsFile;
            }
            else
            {
                // Otherwise the default path becomes current even if that file is missing too. For
                // example, with neither "a.json" nor the default file present, nothing is read,
                // the values stay as they are, and a later Save creates the default file.
                m_CurrentSettingsFile = m_DefaultSettingsFile;
            }

            //Reads the m_CurrentSettingsFile (default or not)
            if (File.Exists(m_CurrentSettingsFile))
            {
                // This is the same read-and-copy step as the dialog version, with the same
                // reset-to-default effect for keys missing from the file.
                using (StreamReader file = new StreamReader(m_CurrentSettingsFile, Encoding.UTF8))
                {
                    CoordExSettingsData data = JsonConvert.DeserializeObject<CoordExSettingsData>(file.ReadToEnd());
                    this.CopyProperties(data);
                }
            }
            
        }
        /// <summary>
        /// Saves the current CoordExSettingsData contents into a user specified settings file.
        /// </summary>
        public void SaveAs()
        {
            using (SaveFileDialog Dialog = new SaveFileDialog())
            {
                Dialog.Filter = "Coordinate Extractor settings file|*.json";
                Dialog.Title = "Export Coordinate Extractor settings";
                // On Cancel nothing is written and the current path is kept.
                if (Dialog.ShowDialog() == DialogResult.OK)
                {
                    
                    //save contents
                    string contents = JsonConvert.SerializeObject(this);
                    // SerializeObject writes the public properties, PosibleStationingStyles
                    // included, under their property names. Those names are the keys Open reads
                    // back, so a renamed property makes older files fall back to the default for
                    // it.
                    File.WriteAllText(Dialog.FileName, contents, Encoding.UTF8);
                    // The path is updated only after the write succeeds, so a failed write leaves
                    // the previous file current.
                    m_CurrentSettingsFile = Dialog.FileName;
                    // Records the path in the application settings object; that object is not
                    // itself saved here.
                    Settings.Default.CoordEx_CurrentSettingsFile = m_CurrentSettingsFile;
                }

            }
        }
        /// <summary>
        /// Saves the current CoordExSettingsData contents into the current CoordEx settings file.
        /// </summary>
        public void Save()
        {
            // Overwrites whatever file Open or SaveAs last made current. If no path is set yet,
            // File.WriteAllText rejects the null path and throws.
            string contents = JsonConvert.SerializeObject(this);
            File.WriteAllText(m_CurrentSettingsFile, contents, Encoding.UTF8);
            Settings.Default.CoordEx_CurrentSettingsFile = m_CurrentSettingsFile;
        }

        /// <summary>
        /// Returns the file name of the current CoordEx settings file in use.
        /// </summary>
        /// <returns></returns>
        public string GetFileName()
        {
            // Gives only the name and extension. It is null when no file has been opened or saved,
            // and "CoordExDefaultSettings.json" after Open fell back to the default.
            return Path.GetFileName(m_CurrentSettingsFile);
        }

        /// <summary>
        /// Copies the contents of one ExCoodSettingsData to another.
        /// </summary>
        /// <param name="source"></param>
        private void CopyProperties(CoordExSettingsData source)
        {
            // Each assignment goes through the public setter, so PropertyChanged fires only for
            // values that differ from the current ones. A newly added property must also get a
            // line here, or loading a file will ignore it.
            this.Layer = source.Layer;
            this.BlockName = source.BlockName;
            this.IDTag = source.IDTag;
            this.IDOnAxisPrecision = source.IDOnAxisPrecision;
            this.CodeTag = source.CodeTag;
            this.CodeVisible = source.CodeVisible;
            this.StationOnAxisTag = source.StationOnAxisTag;
            this.StationOnAxisVisible = source.StationOnAxisVisible;
            this.StationingStyle = source.stationingstyle;
            this.StationOnAxisMultiplier = source.StationOnAxisMultiplier;
            this.StationOnAxisPrecision = source.StationOnAxisPrecision;
            this.BlockRefScale = source.BlockRefScale;
            this.TableScale = source.TableScale;
            this.TableStyleName = source.TableStyleName;
            this.TableTextHeight = source.TableTextHeight;
            this.TableColumnsOrderHeight = source.TableColumnsOrderHeight;
            this.TableTitle = source.TableTitle;
            this.TableHeader = source.TableHeader;
            this.TableHeaderID = source.TableHeaderID;
            this.TableHeaderX = source.TableHeaderX;
            this.TableHeaderY = source.TableHeaderY;
            this.TableHeaderZ = source.TableHeaderZ;
            this.TableHeaderS = source.TableHeaderS;
            this.TableHeaderC = source.TableHeaderC;
            this.TableDecimalSymbol = source.TableDecimalSymbol;
            this.GSI16swapXY = source.GSI16swapXY;
            this.TextFileDelimiter = source.TextFileDelimiter;
            this.TextFileColumnsOrder = source.TextFileColumnsOrder;
            this.TextFileDecimalSymbol = source.TextFileDecimalSymbol;
        }

        /// <summary>
        /// Every property below follows this pattern: the setter stores the value and raises
        /// PropertyChanged with the property's name only when the value differs, so assigning the
        /// same value again raises nothing. The name string must equal the property name for
        /// listeners that match on it.
        /// </summary>
        public string Layer
        {
            get
            {
                return layer;
            }
            set
            {
                if (layer != value)
                {
                    layer = value;
                    NotifyPropertyChanged("Layer");
                }

            }
        }
        public string BlockName
        {
            get
            {
                return blockname;
            }
            set
            {
                if (blockname != value)
                {
                    blockname = value;
                    NotifyPropertyChanged("BlockName");
                }
            }
        }
        public string IDTag
        {
            get
            {
                return idtag;
            }
            set
            {
                if (idtag != value)
                {
                    idtag = value;
                    NotifyPropertyChanged("IDTag");
                }
            }
        }
        /// <summary>
        /// No range is enforced here; any int, including a negative one, is stored and saved.
        /// </summary>
        public int IDOnAxisPrecision
        {
            get
            {
                return idonaxisprecision;
            }
            set
            {
                if (idonaxisprecision != value)
                {
                    idonaxisprecision = value;
                    NotifyPropertyChanged("IDOnAxisPrecision");
                }
            }
        }
        public string CodeTag
        {
            get
            {
                return codetag;
            }
            set
            {
                if (codetag != value)
                {
                    codetag = value;
                    NotifyPropertyChanged("CodeTag");
                }
            }
        }
        public bool CodeVisible
        {
            get
            {
                return codevisible;

            }
            set
            {
                if (codevisible != value)
                {
                    codevisible = value;
                    NotifyPropertyChanged("CodeVisible");
                }
            }
        }
        public string StationOnAxisTag
        {
            get
            {
                return stationonaxistag;
            }
            set
            {
                if (stationonaxistag != value)
                {
                    stationonaxistag = value;
                    NotifyPropertyChanged("StationOnAxisTag");
                }
            }
        }
        public bool StationOnAxisVisible
        {
            get
            {
                return stationonaxisvisible;
            }
            set
            {
                if (stationonaxisvisible != value)
                {
                    stationonaxisvisible = value;
                    NotifyPropertyChanged("StationOnAxisVisible");
                }
            }
        }
        public string StationingStyle
        {
            get
            {
                return stationingstyle;
            }
            set
            {
                if (stationingstyle != value)
                {
                    stationingstyle = value;
                    NotifyPropertyChanged("StationingStyle");
                }
            }
        }
        /// <summary>
        /// Doubles are compared exactly, so changing 1.0 to 1.0000001 counts as a change and
        /// notifies.
        /// </summary>
        public double StationOnAxisMultiplier
        {
            get
            {
                return stationonaxismultiplier;
            }
            set
            {
                if (stationonaxismultiplier != value)
                {
                    stationonaxismultiplier = value;
                    NotifyPropertyChanged("StationOnAxisMultiplier");
                }
            }
        }
        public int StationOnAxisPrecision
        {
            get
            {
                return stationonaxisprecision;
            }
            set
            {
                if (stationonaxisprecision != value)
                {
                    stationonaxisprecision = value;
                    NotifyPropertyChanged("StationOnAxisPrecision");
                }
            }
        }
        public double BlockRefScale
        {
            get
            {
                return blockrefscale;
            }
            set
            {
                if (blockrefscale != value)
                {
                    blockrefscale = value;
                    NotifyPropertyChanged("BlockRefScale");
                }
            }
        }
        public double TableScale
        {
            get
            {
                return tablescale;
            }
            set
            {
                if (tablescale != value)
                {
                    tablescale = value;
                    NotifyPropertyChanged("TableScale");
                }
            }
        }
        public string TableStyleName
        {
            get
            {
                return tablestylename;
            }
            set
            {
                if (tablestylename != value)
                {
                    tablestylename = value;
                    NotifyPropertyChanged("TableStyleName");
                }
            }
        }
        public double TableTextHeight
        {
            get
            {
                return tabletextheight;
            }
            set
            {
                if (tabletextheight != value)
                {
                    tabletextheight = value;
                    NotifyPropertyChanged("TableTextHeight");
                }
            }
        }
        public string TableColumnsOrderHeight
        {
            get
            {
                return tablecolumsorderheight;
            }
            set
            {
                if (tablecolumsorderheight != value)
                {
                    tablecolumsorderheight = value;
                    NotifyPropertyChanged("TableColumnsOrderHeight");
                }
            }
        }
        public string TableTitle
        {
            get
            {
                return tabletitle;
            }
            set
            {
                if (tabletitle != value)
                {
                    tabletitle = value;
                    NotifyPropertyChanged("TableTitle");
                }
            }
        }
        public string TableHeader
        {
            get
            {
                return tableheader;
            }
            set
            {
                if (tableheader != value)
                {
                    tableheader = value;
                    NotifyPropertyChanged("TableHeader");
                }
            }
        }
        public string TableHeaderID
        {
            get
            {
                return tableheaderid;
            }
            set
            {
                if (tableheaderid != value)
                {
                    tableheaderid = value;
                    NotifyPropertyChanged("TableHeaderID");
                }
            }
        }
        public string TableHeaderX
        {
            get
            {
                return tableheaderx;
            }
            set
            {
                if (tableheaderx != value)
                {
                    tableheaderx = value;
                    NotifyPropertyChanged("TableHeaderX");
                }
            }
        }
        public string TableHeaderY
        {
            get
            {
                return tableheadery;
            }
            set
            {
                if (tableheadery != value)
                {
                    tableheadery = value;
                    NotifyPropertyChanged("TableHeaderY");
                }
            }
        }
        public string TableHeaderZ
        {
            get
            {
                return tableheaderz;
            }
            set
            {
                if (tableheaderz != value)
                {
                    tableheaderz = value;
                    NotifyPropertyChanged("TableHeaderZ");
                }
            }
        }
        public string TableHeaderS
        {
            get
            {
                return tableheaders;
            }
            set
            {
                if (tableheaders != value)
                {
                    tableheaders = value;
                    NotifyPropertyChanged("TableHeaderS");
                }
            }
        }
        public string TableHeaderC
        {
            get
            {
                return tableheaderc;
            }
            set
            {
                if (tableheaderc != value)
                {
                    tableheaderc = value;
                    NotifyPropertyChanged("TableHeaderC");
                }
            }
        }
        public string TableDecimalSymbol
        {
            get
            {
                return tabledecimalsymbol;
            }
            set
            {
                if (tabledecimalsymbol != value)
                {
                    tabledecimalsymbol = value;
                    NotifyPropertyChanged("TableDecimalSymbol");
                }
            }
        }
        public bool GSI16swapXY
        {
            get
            {
                return gsi16swapxy;
            }
            set
            {
                if (gsi16swapxy != value)
                {
                    gsi16swapxy = value;
                    NotifyPropertyChanged("GSI16swapXY");
                }
            }
        }
        public string TextFileDelimiter
        {
            get
            {
                return textfiledelimiter;
            }
            set
            {
                if (textfiledelimiter != value)
                {
                    textfiledelimiter = value;
                    NotifyPropertyChanged("TextFileDelimiter");
                }
            }
        }
        public string TextFileColumnsOrder
        {
            get
            {
                return textfilecolumnsorder;
            }
            set
            {
                if (textfilecolumnsorder != value)
                {
                    textfilecolumnsorder = value;
                    NotifyPropertyChanged("TextFileColumnsOrder");
                }
            }
        }
        public string TextFileDecimalSymbol
        {
            get
            {
                return textfiledecimalsymbol;
            }
            set
            {
                if (textfiledecimalsymbol != value)
                {
                    textfiledecimalsymbol = value;
                    NotifyPropertyChanged("TextFileDecimalSymbol");
                }
            }
        }

        /// <summary>
        /// A single file load can raise this event many times in a row, once for each property
        /// whose value changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public, so other code can raise a notification for any name. The null check skips the
        /// call when no handler is attached.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        
    }

}
