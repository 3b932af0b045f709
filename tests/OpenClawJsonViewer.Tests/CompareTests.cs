using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace OpenClawJsonViewer.Tests;

public class CompareTests
{
    /// <summary>Opens 与磁盘文件对比 and returns (left, right, marked) for each line of the two sides.</summary>
    private static List<(string left, string right, bool marked)> Compare(Editor ed)
    {
        var lines = new List<(string, string, bool)>();
        Ui.Dialogs(() => ed.Click("menuCompare_Click"), f =>
        {
            var left = Ui.Field<RichTextBox>(f, "txtLeft");
            var right = Ui.Field<RichTextBox>(f, "txtRight");
            for (int i = 0; i < left.Lines.Length - 1; i++)
            {
                left.Select(left.GetFirstCharIndexFromLine(i), 1);
                lines.Add((left.Lines[i], right.Lines[i], left.SelectionColor != Color.White));
            }
            f.Close();
        });
        return lines;
    }

    [Fact]
    public void J22_compare_marks_the_unsaved_changes_against_the_file_on_disk()
    {
        using var ed = new Editor();
        ed.Click("menuSave_Click");
        var saved = Compare(ed);
        Assert.NotEmpty(saved);
        Assert.All(saved, l => Assert.False(l.marked));

        ed.Select("deepseek/deepseek-chat");
        Ui.Dialogs(() => ed.Click("ctxDuplicate_Click"));
        var changed = Compare(ed);
        Assert.Contains(changed, l => l.marked);
        Assert.All(changed, l => Assert.Equal(l.left != l.right, l.marked));
        Assert.Contains(changed, l => l.marked && l.left.Contains("deepseek-chat_copy"));
    }
}
