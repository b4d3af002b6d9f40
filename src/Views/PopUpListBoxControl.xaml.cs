/*
 * Shows a list inside a popup: Create positions and opens it, and the first selection made while
 * it is open closes it and is passed on through PageListSelectHandler.
 */
using System.Windows.Controls;

namespace WlanDialer.Views
{
    /// <summary>
    /// 弹出的省份列表，用户选中一项后关闭并通知页面。
    /// </summary>
    public partial class PopUpListBoxControl : UserControl
    {
        public event SelectionChangedEventHandler PageListSelectHandler;

        public PopUpListBoxControl()
        {
            InitializeComponent();
        }

        //在(x, y)处打开列表
        public void Create(int x, int y)
        {
            gPopupControl.HorizontalOffset = x;
            gPopupControl.VerticalOffset = y;
            gPopupControl.IsOpen = true;
        }

        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 页面代码设置选项时列表未打开，只有打开时的选择才是用户的选择
            if (!gPopupControl.IsOpen)
            {
                return;
            }
            // The popup is closed before the event is raised, so a selection the handler sets in
            // turn is ignored by the check above.
            gPopupControl.IsOpen = false;
            if (PageListSelectHandler != null)
            {
                PageListSelectHandler(this, e);
            }
        }
    }
}
