/*
 * Converts the first HTML table on the Windows clipboard into an AsciiDoc table and shows the
 * result in a text box. A button click reads the "Html Format" clipboard stream and cuts out the
 * HTML from its StartHTML offset. The style blocks are then gathered, and their td default and .xl
 * class rules become text and vertical alignment settings. Starting after the last style block,
 * the first table is cut out. Its tr and td tags are walked in order and written as AsciiDoc rows,
 * with cell specifiers for span and alignment and a cols header sized to the widest row. A second
 * button shows the raw HTML fragment instead.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

class SampleForm : Form
{
    /// <summary>
    /// Upper bound on how many lines of the clipboard header GetHtmlText scans for the StartHTML
    /// and EndHTML offsets before giving up.
    /// </summary>
    static readonly int ExpectedHeaderMaxLines = 20;
    /// <summary>
    /// Matches an opening table tag with any attributes. The whole match's length lets
    /// GetFirstTableText resume searching right after the tag.
    /// </summary>
    static readonly Regex rxTableBeginTag = new Regex(
            @"<table(?:\s)?[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Group 1 is the name of a start tag, including the "o:p" form, and group 2 is its attribute
    /// text, which is empty or begins with whitespace. Group 3 is the name of an end tag. The
    /// comment alternative sets no group, which is how ParseTableToAdoc tells the three apart.
    /// </summary>
    static readonly Regex rxTag = new Regex(
            @"<([a-z][a-z0-9]*|o:p)(|\s[^>]*)>|</([a-z][a-z0-9]*|o:p)>|<!--(?:.*?)-->",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Group 1 is an attribute name. Groups 2, 3 and 4 hold an unquoted, single-quoted or
    /// double-quoted value respectively, and all three are empty for a bare attribute.
    /// </summary>
    static readonly Regex rxAttr = new Regex(
            @"\b([^\x00-\x1F\x20\x22\x27\x2F\x3D\x3E]+)\s*(?:=\s*(?:([^\x20\x22\x27\x3C\x3D\x3E\x60]+)|'([^']*)'|\x22([^\x22]*)\x22))?",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

    TextBox txtAdoc;

    SampleForm()
    {
        this.Text = "HTML table(Clipborad) to AsciiDoc";
        this.ClientSize = new System.Drawing.Size(700, 430);

        Button b = new Button() {
            Size = new System.Drawing.Size(280, 25),
            Text = "Get AsciiDoc from Clipborad"
        };
        // Both buttons write their outcome, or a status message, into txtAdoc.
        b.Click += (s,e) => { this.ParseFromHtmlClipboard(); };
        this.Controls.Add(b);

        Button btn = new Button() {
            Location = new System.Drawing.Point(300, 0),
            Size = new System.Drawing.Size(220, 25),
            Text = "Get HTML from Clipborad(開発者用)"
        };
        btn.Click += (s,e) => { this.DumpHtmlClipboard(); };
        this.Controls.Add(btn);

        this.txtAdoc = new TextBox() {
            Location = new System.Drawing.Point(0, 30),
            Size = new System.Drawing.Size(700, 400),
            Text = "",
            Multiline = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
        };
        this.Controls.Add(this.txtAdoc);
        // The handler selects all text on Ctrl+A itself and marks the key as handled.
        this.txtAdoc.KeyDown += (s,e) => {
            if (e.Control && e.KeyCode == Keys.A) { ((TextBox)s).SelectAll(); e.Handled = true; }
        };

        // Both events call MyResize, so the text box keeps filling the client area while the
        // window is dragged and after the drag ends.
        this.Resize += (s,e) => { MyResize(); };
        this.ResizeEnd += (s,e) => { MyResize(); };
    }

    void MyResize()
    {
        // The text box fills the width and everything below its top edge, with its height clamped
        // to at least 50 pixels.
        int h = this.ClientSize.Height - this.txtAdoc.Top;
        if (h < 50) h = 50;
        this.txtAdoc.Size = new System.Drawing.Size(this.ClientSize.Width, h);
    }

    void ParseFromHtmlClipboard()
    {
        // A null stream means the clipboard holds no HTML data in stream form. A null result from
        // Parse means no table was found.
        MemoryStream ms = GetHtmlClipboard();
        if (ms != null) {
            string str = Parse(ms);
            if (str != null) {
                this.txtAdoc.Text = str;
                this.txtAdoc.Focus();
                // Mono's SelectAll selects nothing while the caret stands after a closing newline.
                this.txtAdoc.Select(0, this.txtAdoc.TextLength);
            }
            else {
                this.txtAdoc.Text = "Parse Failed";
            }
        }
        else {
            this.txtAdoc.Text = "Clipboard Load failed";
        }
    }

    void DumpHtmlClipboard()
    {
        // Shows the whole HTML fragment from the StartHTML offset onward, untouched. This helps
        // inspect what Parse receives.
        MemoryStream ms = GetHtmlClipboard();
        if (ms != null) {
            string str = GetHtmlText(ms);
            if (str != null) {
                this.txtAdoc.Text = str;
            }
            else {
                this.txtAdoc.Text = "Parse Failed";
            }
        }
        else {
            this.txtAdoc.Text = "Clipboard Load failed";
        }
    }

    // クリップボードから HTML データの MemoryStrem を抽出
    static MemoryStream GetHtmlClipboard()
    {
        // The cast with as yields null when the data is absent or is not a MemoryStream. Callers
        // treat that null as a load failure.
        return Clipboard.GetData("Html Format") as MemoryStream;
    }

    // HTML データから HTML 部分の検索/切り出しを行います
    static string GetHtmlText(MemoryStream ms)
    {
        int startPos = -1;
        int endPos = -1;

        // ストリームの先頭付近でStartHTMLとEndHTMLで指定されている箇所をシーク
        using (StreamReader hStreamReader = new StreamReader(ms, Encoding.UTF8, true, 1024, true)) {
            // Header lines have the form "StartHTML:0000000105". Group 1 tells the two keys apart,
            // and group 2 is the decimal byte offset.
            Regex regex = new Regex("^(StartHTML:|EndHTML:)([0-9]+)");
            int nloop = 0;
            while (true) {
                nloop++;
                string strLine = hStreamReader.ReadLine();
                if (strLine == null) break;

                // Regexによるメタデータヘッダー読み取り
                Match match = regex.Match(strLine);
                if (match.Success) {
                    int numValue = Convert.ToInt32(match.Groups[2].Value, 10);
                    if (match.Groups[1].Value == "StartHTML:") {
                        startPos = numValue;
                    }
                    else {
                        endPos = numValue;
                    }
                }

                // 目的のデータが見つからなければ後続処理を取りやめる
                if ((startPos >= 0 && endPos > startPos) || (nloop >= ExpectedHeaderMaxLines)) {
                    break;
                }
            }
        }

        // startPos で切り出し
        ms.Position = startPos;
        // The first reader was opened with leaveOpen so the stream survives for this second read.
        // Its buffering may have consumed past the header, which is why Position is set
        // explicitly. This reader reads UTF-8 without BOM detection and disposes the stream when
        // done.
        using (StreamReader hStreamReader = new StreamReader(ms, Encoding.UTF8, false)) {
            return hStreamReader.ReadToEnd();
        }
    }

    // HTML text から設定済みの style text を検索して返す
    static string GetStyleText(string htmlText, out int endPos)
    {
        // retval starts as null, and C# string concatenation treats null as empty. If no style
        // block is found, null is returned, and Parse replaces it with "".
        string retval = null;
        endPos = 0;
        int pos = 0;
        int nloop = 0;
        // At most 50 style blocks are collected. endPos ends up just past the last </style> found,
        // and Parse uses it as the start of the table search.
        int nretry = 50;
        do {
            nloop++;
            // <style>...</style>の外側を切り出す
            pos = htmlText.IndexOf("<style>", pos);
            if (pos < 0) break;
            pos += "<style>".Length;
            int endStylePos = htmlText.IndexOf("</style>", pos);
            if (endStylePos < 0) break;
            endPos = endStylePos + "</style>".Length;
            // 'pos'から<!-- -->を除去した部分を'retval'にappend
            int styleCmtBegin, styleCmtEnd;
            styleCmtBegin = htmlText.IndexOf("<!--", pos);
            if (styleCmtBegin >= 0) {
                styleCmtBegin += "<!--".Length;
            }
            // If the first <!-- after <style> closes before </style>, only the comment's inside is
            // taken. Otherwise the whole block body is taken. For "<style><!--td{}--></style>",
            // retval becomes "td{}".
            styleCmtEnd = (styleCmtBegin >= 0) ?
                htmlText.IndexOf("-->", styleCmtBegin) :
                -1;
            if (styleCmtBegin >= 0 && styleCmtEnd > styleCmtBegin && styleCmtEnd < endStylePos) {
                retval += htmlText.Substring(styleCmtBegin, styleCmtEnd - styleCmtBegin);
            }
            else {
                retval += htmlText.Substring(pos, endStylePos - pos);
            }
            // 次のループの検索開始を<style>の後方に設定
            pos = endPos;
        } while (nloop < nretry);
        return retval;
    }

    /// <summary>
    /// Regex counterpart of string.IndexOf. It returns the index of the first match at or after
    /// startPos and reports its length, or returns -1 with length 0 when nothing matches.
    /// </summary>
    static int IndexOfUsingRegex(string src, int startPos, Regex rTarget, out int length)
    {
        Match m = rTarget.Match(src, startPos);
        if (m.Success == false) {
            length = 0;
            return -1;
        }
        length = m.Groups[0].Length;
        return m.Groups[0].Index;
    }
    // HTML text から最初の table を切り出して返す
    static string GetFirstTableText(string htmlText, int pos)
    {
        int tblBeginTagLength;
        int tblBegin = IndexOfUsingRegex(htmlText, pos, rxTableBeginTag, out tblBeginTagLength);
        if (tblBegin < 0) return null;
        // The table ends at the first literal </table> after the opening tag.
        int tblEnd = htmlText.IndexOf("</table>", tblBegin + tblBeginTagLength);
        if (tblEnd < 0) return null;

        // tblBegin ~ tblEnd の範囲に <table ...> が含まれている場合は解析不可とする
        int nestTableBeginLength;
        int nestTableBegin = IndexOfUsingRegex(htmlText, tblBegin + tblBeginTagLength, rxTableBeginTag, out nestTableBeginLength);
        // Another opening table tag before that </table> means a nested table. In that case null
        // is returned, and Parse returns null too.
        if (nestTableBegin >= 0 && nestTableBegin < tblEnd) return null;

        // </table> の分を加える
        tblEnd += "</table>".Length;
        // HTMLから<table ...>から</table>を切り出して返す
        return htmlText.Substring(tblBegin, tblEnd - tblBegin);
    }

    /// <summary>
    /// Names are lowercased, and the first occurrence of a name wins. For `colspan=2 class="xl65"
    /// nowrap`, the result is colspan→"2", class→"xl65" and nowrap→"".
    /// </summary>
    static Dictionary<string, string> ParseAttrs(string attrsStr)
    {
        Dictionary<string, string> attrs = new Dictionary<string, string>();
        for (Match m = rxAttr.Match(attrsStr); m.Success; m = m.NextMatch()) {
            string key = m.Groups[1].Value.ToLower();
            string val = "";
            if (m.Groups[2].Length > 0) {
                val = m.Groups[2].Value;
            }
            else if (m.Groups[3].Length > 0) {
                val = m.Groups[3].Value;
            }
            else if (m.Groups[4].Length > 0) {
                val = m.Groups[4].Value;
            }
            if (!attrs.ContainsKey(key)) {
                attrs.Add(key, val);
            }
        }
        return attrs;
    }

    // AsciiDoc のテーブルセルの内容は一行で記述する必要があるので置換で対応
    // \r\n だけでなく \n, \r, \t も Space で置換する
    // あとHTML由来の文字実体参照(&amp;など)のデコードもする
    // <p>などのタグもここで除去する
    static string EscapeContentForAdocTableCell(string s)
    {
        // Tags are stripped before entities are decoded, so an encoded "&lt;b&gt;" survives as
        // literal text. &amp; is decoded last, so "&amp;lt;" becomes "&lt;" rather than "<".
        s = rxTag.Replace(s, "");
        s = s.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");
        s = s.Replace("&nbsp;", " ");
        s = s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
        // A literal pipe would start a new AsciiDoc cell. It is written as the {VBar} attribute
        // reference instead.
        s = s.Replace("|", "{VBar}");
        return s;
    }

    // AsciiDoc のテーブルセルセパレーターは '|' で結合や整形の指定は '|' の前に記述するので先行指定する
    // '+' (cell combining) , ' ' or '<' (left) vs '^'(center,middle) vs '>'(right,bottom) vs '.' (vertical-align,or) が考えられる
    // text-align , vertical-align でそれらを出力する
    static string ParseTableToAdoc(string tableText, Dictionary<string, Dictionary<string, string>> classFormat)
    {
        StringBuilder adocText = new StringBuilder();
        // The table is processed as a flat sequence of tag matches. unclosed holds the name of the
        // last start tag not yet followed by an end tag. p2 marks where the current td's content
        // begins.
        Match m = rxTag.Match(tableText);
        string unclosed = null;
        int p1 = -1;
        int p2 = -1;
        // ncols counts the columns of the current row, including extra colspan columns. maxcols
        // takes its maximum each time a new <tr> begins, and once more after the last row.
        int ncols = 0;
        int maxcols = 0;
        adocText.AppendLine("|==="); // text-block adoc start
        while (m.Success) {
            // Start tags other than tr and td only update unclosed and p1.
            if (m.Groups[1].Length > 0) { // matched: <tag attribute>
                if (unclosed != null) {
                    System.Diagnostics.Debug.Print("Error!!");
                }
                string tagName = m.Groups[1].Value;
                string attrsStr = m.Groups[2].Value;
                p1 = m.Groups[0].Index + m.Groups[0].Length;
                if (tagName == "tr") {
                    maxcols = Math.Max(maxcols, ncols);
                    ncols = 0;
                }
                else if (tagName == "td") {
                    p2 = p1; // for a new tag after end tag (</${tag}>)
                    // style und class 属性に含まれる値の解析
                    if (unclosed != "tr") {
                        adocText.Append(" "); // new cell : AsciiDoc type cell seperator
                    }
                    Dictionary<string, string> attrs = ParseAttrs(attrsStr);
                    // Span specifiers come first. For example, colspan=2 with rowspan=3 gives
                    // "2.3+". The colspan adds colspan-1 to ncols here, and the ncols++ below adds
                    // the last one.
                    if (attrs.ContainsKey("colspan") || attrs.ContainsKey("rowspan")) {
                        // cell combine
                        if (attrs.ContainsKey("colspan")) {
                            adocText.Append(attrs["colspan"]);
                            ncols += (int.Parse(attrs["colspan"]) - 1); // 末尾で加算済み
                        }
                        if (attrs.ContainsKey("rowspan")) {
                            adocText.Append(".");
                            adocText.Append(attrs["rowspan"]);
                        }
                        adocText.Append("+"); // cell combine indicator
                    }

                    if (attrs.ContainsKey("class")) {
                        // clss に対応する色、文字位置の指定を持つ Dictionary を得る
                        Dictionary<string, string> tblAlignings = classFormat["default"];
                        string clss = attrs["class"];
                        if (classFormat.ContainsKey(clss)) tblAlignings = classFormat[clss];
                        adocText.Append(tblAlignings["text-align"]
                            .Replace("general", "<")
                            .Replace("left", "<")
                            .Replace("center", "^")
                            .Replace("right", ">"));
                        adocText.Append(".");
                        adocText.Append(tblAlignings["vertical-align"]
                            .Replace("general", "<")
                            .Replace("top", "<")
                            .Replace("middle", "^")
                            .Replace("bottom", ">"));
                    }
                    else {
                        // class 指定が無いなら default を使う
                        Dictionary<string, string> tblAlignings = classFormat["default"];
                        adocText.Append(tblAlignings["text-align"]
                            .Replace("general", "<")
                            .Replace("left", "<")
                            .Replace("center", "^")
                            .Replace("right", ">"));
                        adocText.Append(".");
                        adocText.Append(tblAlignings["vertical-align"]
                            .Replace("general", "<")
                            .Replace("top", "<")
                            .Replace("middle", "^")
                            .Replace("bottom", ">"));
                    }

                    // A cell with span 2, centred and middle-aligned, is thus written as "2+^.^|"
                    // followed by its content.
                    adocText.Append("|"); // start of cell contents
                    ncols++;
                }
                unclosed = tagName;
            }
            else if (m.Groups[3].Length > 0) { // matched: </tag$>
                string tagName = m.Groups[3].Value;
                int p3 = m.Groups[0].Index;
                if (tagName == "tr") {
                    adocText.AppendLine(""); // end row
                }
                else if (tagName == "td") {
                    string cell;
                    // The cell content is the raw text between the end of the <td ...> tag and the
                    // start of </td>. It passes through EscapeContentForAdocTableCell, so nested
                    // markup is stripped.
                    cell = tableText.Substring(p2, p3 - p2);
                    if (unclosed != "td") {
                        System.Diagnostics.Debug.Print("Error!");
                    }
                    adocText.Append(EscapeContentForAdocTableCell(cell));
                    p2 = -1; // for check when start tag match (<${tag}${attrs}>)
                }
                p1 = -1;
                unclosed = null;
            }
            else {
                System.Diagnostics.Debug.Print("Error!!");
            }
            m = m.NextMatch();
        }
        // The last row is never followed by a new <tr>, so its count is folded into maxcols here.
        maxcols = Math.Max(maxcols, ncols);
        adocText.AppendLine("|==="); // text-block adoc end
        // .text-align, .vertical-align が不要なら削除する
        adocText = adocText.Replace("<.<", "");
        // body の前に cols と options をつける
        string cols;
        // One "<.<a" entry is written per column, and at least one even when maxcols is 0. For 3
        // columns, the header is [cols="<.<a,<.<a,<.<a",options="autowidth"].
        cols = "[cols=\"<.<a";
        for (int i = 1; i < maxcols; i++) {
            cols += ",<.<a";
        }
        cols += "\",options=\"autowidth\"]";
        adocText.Insert(0, cols + System.Environment.NewLine);
        return adocText.ToString();
    }

    static string Parse(MemoryStream ms)
    {
        // The steps run in order: cut the HTML, collect the style text and its end offset, build
        // the class formats, then find the first table after the styles and convert it.
        string htmlText = GetHtmlText(ms);
        int posTableBegin;
        string styleText = GetStyleText(htmlText, out posTableBegin);
        Dictionary<string, Dictionary<string, string>> classFormat =
            GetFormat(styleText ?? "");
        string tableText = GetFirstTableText(htmlText, posTableBegin);
        if (tableText == null) return null;
        return ParseTableToAdoc(tableText, classFormat);
    }

    // styleText から記述に合わせて書式を格納した Dictionary を返す
    /* Google Spread Sheet の場合
     * td,.color0,.blackcolor
     *       font-size: 10pt;
     *       text-align: general;
     *       vertical-align: middle;
     * td,.location1,.left
     *       white-space: nowrap;
     *       text-align: left;
     *       vertical-align: middle;
     */
    static Dictionary<string, Dictionary<string, string>> GetFormat(string styleText)
    {
        // At most 100 .xl class rules are read.
        const int nretry = 100;
        int nloop = 0;
        int pos = 0;
        Regex spacesBracesSemicolons = new Regex(@"[\t {};]");
        // Every class starts from these four properties. Values from the td rule override them,
        // and only these four keys are ever read or set.
        Dictionary<string, string> stdClassf = new Dictionary<string, string>();
        stdClassf.Add("color", "black");
        stdClassf.Add("background", "black");
        stdClassf.Add("text-align", "left");
        stdClassf.Add("vertical-align", "top");
        // The default td rule is found only in the exact form "td", CRLF, tab, "{", and it ends at
        // the first ";}".
        int posTdDefBegin = styleText.IndexOf("td\r\n\t{", 0);
        int posTdDefEnd = (posTdDefBegin >= 0) ? styleText.IndexOf(";}", posTdDefBegin) : -1;
        if (posTdDefEnd >= 0) {
            string defTdClassText = styleText.Substring(posTdDefBegin, (posTdDefEnd + ";}".Length) - posTdDefBegin);
            // Removing tabs, spaces, braces and semicolons leaves one "name:value" per line. Each
            // line whose name is a known key overrides that default.
            foreach (string s in spacesBracesSemicolons.Replace(defTdClassText, "").Replace("\r\n", "\n").Split(new char[] { '\r', '\n' })) {
                string[] ss = s.Split(new char[] { ':' });
                if (stdClassf.ContainsKey(ss[0])) {
                    stdClassf[ss[0]] = ss[1];
                }
            }
        }
        Dictionary<string, Dictionary<string, string>> ret = new Dictionary<string, Dictionary<string, string>>();
        ret.Add("default", stdClassf); // 常に default を含める
        do {
            nloop++;
            // Each ".xl" occurrence starts a class rule that runs to the next ";}". The digits
            // after it, up to the line end, form the key. For ".xl65\r\n\t{text-align:center;}",
            // the lines are "65" and "text-align:center", so the key is "xl65".
            int classBegin = styleText.IndexOf(".xl", pos);
            if (classBegin < 0) break;
            classBegin += ".xl".Length;
            int endPos = styleText.IndexOf(";}", classBegin);
            if (endPos < 0) break;
            pos = endPos + ";}".Length;
            string classDef = styleText.Substring(classBegin, pos - classBegin);
            string[] fmts = spacesBracesSemicolons.Replace(classDef, "").Replace("\r\n", "\n").Split(new char[] { '\r', '\n' });
            string xlxx = "xl" + fmts[0];
            Dictionary<string, string> classf = new Dictionary<string, string>();
            classf.Add("color", stdClassf["color"]);
            classf.Add("background", stdClassf["background"]);
            classf.Add("text-align", stdClassf["text-align"]);
            classf.Add("vertical-align", stdClassf["vertical-align"]);
            foreach (string s in fmts) {
                string[] ss = s.Split(new char[] {':'});
                if (classf.ContainsKey(ss[0])) {
                    classf[ss[0]] = ss[1];
                }
            }
            ret.Add(xlxx, classf);
        } while (nloop < nretry);
        return ret;
    }

    // Entry Point ...
    [STAThread]
    static void Main(string[] args)
    {
        // STAThread on Main is needed because WinForms clipboard access requires a single-threaded
        // apartment.
        Application.Run(new SampleForm());
    }

    private void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // SampleForm
        // 
        this.ClientSize = new System.Drawing.Size(284, 261);
        this.Name = "SampleForm";
        this.Load += new System.EventHandler(this.SampleForm_Load);
        this.ResumeLayout(false);

    }

    private void SampleForm_Load(object sender, EventArgs e)
    {

    }
}
