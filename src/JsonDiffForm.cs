/*
 * Shows two texts side by side in read-only dark panes and colours each line according to how it
 * compares with the line at the same position on the other side. The constructor builds a
 * two-column title bar and a split container holding two rich text boxes, then leaves the
 * comparison to the Load event. ShowDiff walks both line arrays in step, and AppendLine sets the
 * selection colours before appending each line. Lines are paired by index only, so one inserted
 * line marks every later line as changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OpenClawJsonViewer
{
    public class JsonDiffForm : Form
    {
        /// <summary>
        /// Same means both sides match at that index, Changed means this side has a line there that
        /// differs, and Missing means this side has already run out of lines.
        /// </summary>
        private enum LineType
        {
            Same,
            Changed,
            Missing
        }

        private RichTextBox txtLeft;
        private RichTextBox txtRight;
        private Label lblLeftTitle;
        private Label lblRightTitle;

        /// <summary>
        /// jsonA fills the left box and jsonB the right; titleA and titleB label them in the same
        /// order.
        /// </summary>
        public JsonDiffForm(string jsonA, string jsonB,
            string titleA = "当前内存", string titleB = "磁盘文件")
        {
            Text = "JSON 差异对比";
            Size = new Size(1400, 750);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(28, 28, 28);

            // ─────────────────────────────────────────────────────
            //  标题栏
            // ─────────────────────────────────────────────────────
            var titleBar = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 28,
                ColumnCount = 2,
                BackColor = Color.FromArgb(45, 45, 48)
            };
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            titleBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            lblLeftTitle = new Label
            {
                Text = "  " + titleA,
                ForeColor = Color.LightBlue,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold)
            };

            lblRightTitle = new Label
            {
                Text = "  " + titleB,
                ForeColor = Color.LightGreen,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold)
            };

            titleBar.Controls.Add(lblLeftTitle, 0, 0);
            titleBar.Controls.Add(lblRightTitle, 1, 0);

            // ─────────────────────────────────────────────────────
            //  内容区
            // ─────────────────────────────────────────────────────
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                SplitterDistance = 680,
                BackColor = Color.FromArgb(28, 28, 28)
            };

            txtLeft = CreateBox();
            txtRight = CreateBox();

            split.Panel1.Controls.Add(txtLeft);
            split.Panel2.Controls.Add(txtRight);

            // The title bar is added last, so it docks first and takes the top edge, and the split
            // container fills the remaining space.
            Controls.Add(split);
            Controls.Add(titleBar);

            // The boxes keep their colours only once their handles exist (Mono drops them before).
            Load += (s, e) => ShowDiff(jsonA, jsonB);
        }

        private RichTextBox CreateBox()
        {
            return new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 10),
                WordWrap = false,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.Both
            };
        }

        private void ShowDiff(string a, string b)
        {
            // A null input is treated as empty, which Split turns into one empty line, so the
            // other side's lines are still listed. Splitting on '\n' and trimming '\r' from each
            // line lets LF and CRLF texts compare equal.
            string[] A = (a ?? "").Split('\n');
            string[] B = (b ?? "").Split('\n');

            // Looping to the longer length pads the shorter side with empty strings. For example,
            // if A has 3 lines and B has 5, then at i = 3 and i = 4 l is "". The left side is
            // marked Missing and the right side Changed, unless B's line there is also empty.
            int len = Math.Max(A.Length, B.Length);

            for (int i = 0; i < len; i++)
            {
                string l = i < A.Length ? A[i].TrimEnd('\r') : "";
                string r = i < B.Length ? B[i].TrimEnd('\r') : "";

                // The comparison is exact and ordinal, so differences in whitespace or letter case
                // count as changes.
                bool same = l == r;

                AppendLine(txtLeft, l, same ? LineType.Same :
                    (i < A.Length ? LineType.Changed : LineType.Missing));

                AppendLine(txtRight, r, same ? LineType.Same :
                    (i < B.Length ? LineType.Changed : LineType.Missing));
            }
        }

        private void AppendLine(RichTextBox box, string text, LineType type)
        {
            // The colours are set on the selection before AppendText, so the appended text takes
            // them and earlier lines keep their own colours.
            box.SelectionBackColor = type switch
            {
                LineType.Changed => Color.FromArgb(80, 0, 0),
                LineType.Missing => Color.FromArgb(60, 60, 0),
                _ => Color.FromArgb(30, 30, 30)
            };

            box.SelectionColor = type switch
            {
                LineType.Changed => Color.FromArgb(255, 140, 140),
                LineType.Missing => Color.FromArgb(220, 220, 80),
                _ => Color.White
            };

            // Each line, the last one included, is followed by Environment.NewLine.
            box.AppendText(text + Environment.NewLine);
        }
    }
}
