namespace DocRelay.Client.Models.Settings;

/// <summary>
/// Company, Username and Password default to empty strings, never null, when absent from
/// configuration.
/// </summary>
public class ConnectionOptions
{
    public required Uri ServerUri { get; set; }

    public string Company { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public bool DetailedLog { get; set; } = false;
}

/// <summary>
/// Keyed by message type through the child keys of "MessageHandlers". SaveFile and RunCommand are
/// independent; either, both or neither may be set.
/// </summary>
public class MessageHanldingOptions
{
    /// <summary>
    /// Should we handle this message type
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Options for handling the document by saving it to a file
    /// </summary>
    public FileOptions? SaveFile { get; set; }

    /// <summary>
    /// Handles the document by running a command
    /// The files placed in the dataFiles property will be passed as arguments to the program
    /// </summary>
    public CommandOptions? RunCommand { get; set; }

    public class FileOptions
    {
        /// <summary>
        /// Where and with what name should we save the file in
        /// </summary>
        public required string FileName { get; set; }

        /// <summary>
        /// If true then the file content will be decoded from base64
        /// Output DocRelay messages are always base64 encoded
        /// </summary>
        public bool ConvertFromB64 { get; set; }

        /// <summary>
        /// If true the message dataFields property will be saved in a JSON file (same name as FileName with .json extension)
        /// </summary>
        public bool SaveMetaData { get; set; }
    }

    public class CommandOptions
    {
        public required string CommandExe { get; set; }
        // Use {files} to include all data files as arguments
        public string? CommandArgs { get; set; }

        /// <summary>
        /// Amount of milliseconds to wait for command to complete
        /// </summary>
        public int? CommandWait { get; set; }
    }

}

/// <summary>
/// With no ProcessPath the directory part is empty and "Spool" becomes a relative path, resolved
/// against the current working directory.
/// </summary>
public class PrintSettings
{
    /// <summary>
    /// Location where to store the data files if the action is SaveToSpool
    /// </summary>
    public string SpoolPath { get; set; } = Path.Combine(
            Path.GetDirectoryName(Environment.ProcessPath) ?? string.Empty,
            "Spool");

    /// <summary>
    /// List of printers and then actions to take
    /// </summary>
    public ICollection<PrinterOptions> Printers { get; set; } = new List<PrinterOptions>();

    public class PrinterOptions
    {
        public required string Name { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// None is the zero value, so a printer whose Action is not configured is left unhandled.
        /// </summary>
        public enum ActionType
        {
            /// <summary>
            /// Do not handle this message
            /// </summary>
            None,

            /// <summary>
            /// Save the files to the spool location 
            /// SpoolPath must be defined
            /// </summary>
            SaveToSpool,

            /// <summary>
            /// Run a command for each of the receive data files
            /// CommandExe must point to an actual executable file
            /// CommandArgs can include the "{file}" string that will be replaced by the actual file path
            /// </summary>
            RunCommand
        }

        /// <summary>
        /// Action to take for this printer
        /// </summary>
        public ActionType Action { get; set; }

        /// <summary>
        /// Special save instruction - Form print messages, save file with the same name as the PDF file with a .txt extension
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// If true the data content needs to be decoded from base64
        /// </summary>
        public bool ConvertFromB64 { get; set; }

        /// <summary>
        /// Executable to run for each of the files
        /// </summary>
        public string? CommandExe { get; set; }

        /// <summary>
        /// Arguments to provide to the command being executed - One command execution is made per output file
        /// The "{file}" string can be included and will be replaced by the actual file path
        /// </summary>
        public string? CommandArgs { get; set; }

        /// <summary>
        /// Maximum number of milliseconds to wait for the called command to return
        /// </summary>
        public int? CommandWait { get; set; }
    }

}
