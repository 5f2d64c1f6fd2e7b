/*
 * Tests drive the SampleForm window directly. Start creates it, shows it and puts CF_HTML, or
 * nothing, on the clipboard. Press clicks a button by control index and reads the text box. The
 * tests rely on control order: buttons at 0 and 1, text box at 2. Adoc builds expected output with
 * the platform newline, plus a trailing one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class SampleFormTests
{
    // The form as Main builds it, shown, with "Html Format" (CF_HTML) of the given HTML on the clipboard.
    static Form Start(string html)
    {
        // Passing true lets Activator use a non-public parameterless constructor.
        Form f = (Form)Activator.CreateInstance(Type.GetType("SampleForm, SampleForm"), true);
        f.Show();
        if (html == null) {
            Clipboard.Clear();
        }
        else {
            string head = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\n";
            // D10 pads both offsets to ten digits, so the header is 55 characters whatever the
            // values, and formatting with zeros measures it; being ASCII, its characters equal its
            // bytes.
            int start = string.Format(head, 0, 0).Length;
            // EndHTML counts UTF-8 bytes, so it stays right for non-ASCII HTML; the 34-character
            // table in GetHtmlShowsHtmlFromStartHtml gives start 55, end 89.
            int end = start + Encoding.UTF8.GetByteCount(html);
            Clipboard.SetData("Html Format", new MemoryStream(Encoding.UTF8.GetBytes(string.Format(head, start, end) + html)));
        }
        return f;
    }

    static string Press(Form f, int button)
    {
        ((Button)f.Controls[button]).PerformClick();
        return f.Controls[2].Text;
    }

    const string Style = "<html>\r\n<head>\r\n<style>\r\n<!--table\r\n\t{mso-displayed-decimal-separator:\"\\.\";}\r\n"
        + "td\r\n\t{padding-top:1px;\r\n\ttext-align:general;\r\n\tvertical-align:bottom;}\r\n"
        + ".xl65\r\n\t{mso-style-parent:style0;\r\n\ttext-align:center;\r\n\tvertical-align:middle;}\r\n-->\r\n</style>\r\n</head>\r\n";

    static string Adoc(params string[] lines)
    {
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    [Fact]
    public void GetAsciiDocTurnsExcelTableIntoAsciiDoc()
    {
        // The cell text "x &amp;" with a line break is expected as "x & y", and a literal "|" is
        // expected as {VBar}.
        Form f = Start(Style + "<body>\r\n<table border=0>\r\n<!--StartFragment-->\r\n <col width=72 span=3>\r\n <tr>\r\n"
            + "  <td colspan=2 class=xl65>A</td>\r\n  <td rowspan=2>B</td>\r\n </tr>\r\n <tr>\r\n"
            + "  <td>x &amp;\r\ny</td>\r\n  <td>a|<b>b</b></td>\r\n </tr>\r\n</table>\r\n</body>\r\n</html>");
        Assert.Equal(Adoc("[cols=\"<.<a,<.<a,<.<a\",options=\"autowidth\"]", "|===",
            "2+^.^|A .2+<.>|B", "<.>|x & y <.>|a{VBar}b", "|==="), Press(f, 0));
        Assert.Equal(f.Controls[2].Text, ((TextBox)f.Controls[2]).SelectedText);
    }

    [Fact]
    public void GetAsciiDocReadsDoubleQuotedAttributesAndCountsTheLastRow()
    {
        Form f = Start(Style + "<table><tr><td colspan=\"2\" class=\"xl65\">a</td><td>c</td></tr></table>");
        Assert.Equal(Adoc("[cols=\"<.<a,<.<a,<.<a\",options=\"autowidth\"]", "|===", "2+^.^|a <.>|c", "|==="), Press(f, 0));
    }

    [Fact]
    public void GetAsciiDocReportsMissingClipboardAndUnparsableTables()
    {
        Assert.Equal("Clipboard Load failed", Press(Start(null), 0));
        Assert.Equal("Parse Failed", Press(Start(Style + "<p>no table</p>"), 0));
        // A table nested inside a cell is expected to fail parsing.
        Assert.Equal("Parse Failed", Press(Start("<table><tr><td><table></table></td></tr></table>"), 0));
    }

    [Fact]
    public void GetHtmlShowsHtmlFromStartHtml()
    {
        Assert.Equal("<table><tr><td>a</td></tr></table>", Press(Start("<table><tr><td>a</td></tr></table>"), 1));
        Assert.Equal("Clipboard Load failed", Press(Start(null), 1));
    }

    [Fact]
    public void CtrlASelectsAllText()
    {
        TextBox t = (TextBox)Start(null).Controls[2];
        t.Text = "line 1\r\nline 2";
        KeyEventArgs e = new KeyEventArgs(Keys.Control | Keys.A);
        // OnKeyDown is protected, so reflection calls it to deliver the key without focus or a
        // real keyboard.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { e });
        Assert.Equal(t.Text, t.SelectedText);
        Assert.True(e.Handled);
    }

    [Fact]
    public void ResizeKeepsTextBoxFillingClientArea()
    {
        Form f = Start(null);
        f.ClientSize = new Size(400, 300);
        // At 300 tall the box is expected to get 270; at 40 tall it is expected to keep height 50
        // rather than shrink to 10.
        Assert.Equal(new Size(400, 270), f.Controls[2].Size);
        f.ClientSize = new Size(400, 40);
        Assert.Equal(50, f.Controls[2].Height);
    }
}
