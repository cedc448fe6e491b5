using System.Windows.Forms;
using PrintScan.Client.UI;

namespace PrintScan.Client.Tests;

public class AboutFormTests
{
    [Fact]
    public void AboutShowsProductVersionAndCompanyFromTheAssembly()
    {
        using var form = new AboutForm();

        var labels = form.Controls.OfType<Label>().Select(l => l.Text);

        Assert.Equal(new[] { "砚知智能打印扫描客户端", "版本：" + AppVersion.Current, "sytatix(南京)科技有限公司" }, labels);
    }
}
