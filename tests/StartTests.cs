using System.Windows;
using Xunit;

namespace WlanDialer.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsOnStartPageAndStartOpensMainUIPage()
        {
            using (var t = new TestPhone())
            {
                Assert.IsType<LaunchersAndChoosers.MainPage>(t.Phone.Page);
                t.Main();
                Assert.Equal("连接", t.Text("btn_conn"));
            }
        }
    }
}
