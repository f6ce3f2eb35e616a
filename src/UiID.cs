using System.Windows.Forms;

namespace WB2FSupportTool
{
    /// <summary>
    /// Window object ids (rows of Data\WindowObject.csv) that the code names.
    /// </summary>
    public enum UiID
    {
        MSG_SET1 = 100200000,
        BTN_SET1 = 100200001,
        BTN_SET2 = 100200002,
        BTN_SET_SETTING = 100200003,
        MSG_SET2 = 100200004,
        MSG_SETTING = 100200005,
        TBL_SETTING_DEVICE = 100200006,
        TBL_SETTING_DEVICE_SETTINGING = 100200007,
        TBL_SETTING_DEVICE_SETTINGEND = 100200008,
    }

    /// <summary>
    /// A control and the window object that gives its text, font and state.
    /// </summary>
    public class UiInfo
    {
        public int id;
        public Control control;

        public UiInfo(int id, Control c)
        {
            this.id = id;
            this.control = c;
        }

        public UiInfo(UiID id, Control c) : this((int)id, c)
        {
        }
    }

    /// <summary>
    /// A menu item and the sentence id that gives its text and name.
    /// </summary>
    public class MenuInfo
    {
        public int id;
        public ToolStripMenuItem item;

        public MenuInfo(int id, ToolStripMenuItem item)
        {
            this.id = id;
            this.item = item;
        }
    }
}
