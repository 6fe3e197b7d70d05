using System.Linq;
using System.Windows.Forms;
using SELVOTRA;
using Xunit;

public class MainWindowTests
{
    [Fact]
    public void OpensWithItsButton()
    {
        using(frmMain window = new frmMain())
        {
            window.Show();
            Assert.True(window.Controls.OfType<Button>().Single().Visible);
        }
    }

    [Fact]
    public void WaitCursorShowsWhileInUse()
    {
        using(Form form = new Form { Cursor = Cursors.Hand })
        {
            using(new WaitCursor(form))
            {
                Assert.Same(Cursors.WaitCursor, form.Cursor);
            }
            Assert.Same(Cursors.Hand, form.Cursor);
        }
    }
}
