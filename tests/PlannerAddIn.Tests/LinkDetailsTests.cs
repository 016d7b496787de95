using System.Windows.Forms;
using Xunit;

namespace PlannerAddIn.Tests
{
    public class LinkDetailsTests
    {
        [Fact]
        public void SaveKeepsTheTypedLinkWithHttpsAdded()
        {
            using (var ld = new LinkDetails())
            {
                ld.Shown += (sender, e) =>
                {
                    ld.Controls["tbAddress"].Text = "contoso.sharepoint.com/Shared Documents/spec.docx";
                    ld.Controls["tbDisplayText"].Text = "Spec";
                    ((Button)ld.Controls["btnSave"]).PerformClick();
                    // Closes only if Save left the form open, so ShowDialog cannot block the test.
                    if (ld.Visible)
                        ld.Close();
                };

                Assert.Equal(DialogResult.OK, ld.ShowDialog());
                Assert.Equal("https://contoso.sharepoint.com/Shared Documents/spec.docx", ld.Address);
                Assert.Equal("Spec", ld.DisplayText);
            }
        }
    }
}
