// Stand-in for the program a table is copied from (Excel on Windows), which these machines lack.
// CopyTable.exe FILE puts the HTML file on the clipboard as "Html Format" (CF_HTML), as Excel does
// when a range is copied, then runs SampleForm's own entry point. Both share one process because
// Mono's X11 clipboard hands "Html Format" from one process to another not at all.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

class CopyTable
{
    [STAThread]
    static void Main(string[] args)
    {
        string html = File.ReadAllText(args[0]);
        string head = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\n";
        int start = string.Format(head, 0, 0).Length;
        int end = start + Encoding.UTF8.GetByteCount(html);
        Clipboard.SetData("Html Format", new MemoryStream(Encoding.UTF8.GetBytes(string.Format(head, start, end) + html)));
        AppDomain.CurrentDomain.ExecuteAssemblyByName("SampleForm");
    }
}
