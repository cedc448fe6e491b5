/*
 * Builds a fixed-size, non-resizable About dialog in code. It shows the product name, the version
 * from AppVersion and the company, with a centered OK button that closes it.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PrintScan.Client.UI;

/// <summary>
/// 关于窗口
/// 显示产品名称、版本号、公司信息
/// </summary>
public class AboutForm : Form
{
    public AboutForm()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Falls back to built-in text when the assembly has no product or company attribute.
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "砚知智能打印扫描客户端";
        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "sytatix(南京)科技有限公司";
        var version = AppVersion.Current;

        Text = "关于";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(360, 180);
        Padding = new Padding(24);

        var lblProduct = new Label
        {
            Text = product,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 24)
        };

        var lblVersion = new Label
        {
            Text = "版本：" + version,
            AutoSize = true,
            Location = new Point(24, 52)
        };

        var lblCompany = new Label
        {
            Text = company,
            AutoSize = true,
            Location = new Point(24, 78)
        };

        var btnClose = new Button
        {
            Text = "确定",
            Size = new Size(80, 28)
        };
        btnClose.Click += (s, e) => Close();
        // AcceptButton makes Enter fire the button's click, which closes the dialog.
        AcceptButton = btnClose;

        // Centers the button horizontally and keeps it 20 pixels above the client area's bottom
        // edge; for a client width of 344 and a button width of 80, Left is (344 - 80) / 2 = 132.
        void PositionCloseButton()
        {
            btnClose.Left = (ClientSize.Width - btnClose.Width) / 2;
            btnClose.Top = ClientSize.Height - btnClose.Height - 20;
        }

        // Positioned once with the constructor-time client size and again on Load, when the final
        // client size is known.
        Load += (s, e) => PositionCloseButton();
        PositionCloseButton();

        Controls.Add(lblProduct);
        Controls.Add(lblVersion);
        Controls.Add(lblCompany);
        Controls.Add(btnClose);
    }
}
