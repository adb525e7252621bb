/*
 * One print job: printer, title, copy count, named data fields, and optional raw data and files.
 */
namespace DocRelay.Client;

public class Message
{
    public string Printer { get; set; }
    public string Title { get; set; }
    public int Copies { get; set; }
    public Dictionary<string, string> DataFields { get; set; }
    public string? RawData { get; set; }
    public string[]? Files { get; set; }
}
