// Does Excel's part for the add-in: makes the Excel stand-in, opens the workbooks named on the
// command line (or a new blank one), connects ObleRen.FingertipDataAddin as Excel does and shows
// its ribbon in a window, calling the callbacks that the customUI XML names by reflection.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using FingertipDataAddin.Util;
using NetOffice.Tools;
using Excel = NetOffice.ExcelApi;
using Office = NetOffice.OfficeApi;

namespace ExcelHost
{
    static class Program
    {
        /// <summary>
        /// Windows Forms expects its UI thread to run in a single-threaded apartment, and the Excel
        /// objects and OLE pictures are used from that thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Excel.Application excel = new Excel.Application();
            // Each argument is opened in order. A file that fails to open is reported on standard
            // error and skipped, so the remaining files still open.
            foreach (string file in args)
            {
                try
                {
                    excel.Workbooks.Open(file);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(file + ": " + e.Message);
                }
            }
            // When there were no arguments, or every open failed, a blank workbook is added so
            // that ActiveWorkbook exists for the A1 and chart buttons and for the title.
            if (excel.Workbooks.Count == 0)
                excel.Workbooks.Add();

            ObleRen.FingertipDataAddin addin = new ObleRen.FingertipDataAddin();
            // IDTExtensibility2 takes its custom array by ref, so an empty array is held in a
            // variable and the same one is passed again to OnDisconnection.
            Array custom = new object[0];
            ((IDTExtensibility2)addin).OnConnection(excel, ext_ConnectMode.ext_cm_Startup, addin, ref custom);
            // Application.Run blocks until the form is closed, so OnDisconnection runs only after
            // the window is gone. GetCustomUI is asked for the workbook ribbon's XML, which the
            // form parses.
            Application.Run(new RibbonForm(excel, addin, addin.GetCustomUI("Microsoft.Excel.Workbook")));
            ((IDTExtensibility2)addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
    }

    /// <summary>
    /// Carries only the id, which the add-in's callbacks receive to tell which control called them.
    /// </summary>
    class RibbonControl : Office.IRibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        /// <summary>
        /// Taken from the element's id attribute, so it is an empty string when the element has
        /// none.
        /// </summary>
        public string Id { get; private set; }
    }

    /// <summary>A ribbon control shown by the host: its XML element and the WinForms control.</summary>
    class Item
    {
        public XmlElement Element;
        public Control Control;
        /// <summary>
        /// Only combo boxes get one; for a button it stays null, and RefreshRibbon writes the label
        /// into the button itself.
        /// </summary>
        public Label Caption;   // the label beside a combo box
        public RibbonControl Ribbon;
    }

    /// <summary>
    /// Implements IRibbonUI so the add-in's onLoad callback can keep the form and later call
    /// Invalidate on it.
    /// </summary>
    class RibbonForm : Form, Office.IRibbonUI
    {
        private readonly Excel.Application excel;
        private readonly object addin;
        /// <summary>
        /// One entry per shown button or combo box, in XML order; RefreshRibbon walks this list.
        /// </summary>
        private readonly List<Item> items = new List<Item>();
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 22 };

        public RibbonForm(Excel.Application excel, object addin, string customUI)
        {
            this.excel = excel;
            this.addin = addin;
            Size = new Size(960, 460);
            FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(ribbon);
            Controls.Add(status);
            // What a person does in Excel itself: type into A1 of the active sheet, insert a chart.
            TextBox cell = new TextBox { Width = 140 };
            Button write = new Button { Text = "写入 A1", AutoSize = true };
            write.Click += (s, a) => ((Excel.Worksheet)excel.ActiveWorkbook.ActiveSheet).Cells[1, 1].Value = cell.Text;
            Button chart = new Button { Text = "插入图表", AutoSize = true };
            chart.Click += (s, a) => ((Excel.Worksheet)excel.ActiveWorkbook.ActiveSheet).Shapes.AddChart();
            ribbon.Controls.AddRange(new Control[] { new Label { Text = "Excel", AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, cell, write, chart });
            // The break ends the Excel row, so each add-in group starts on its own line below it.
            ribbon.SetFlowBreak(chart, true);
            RefreshTitle();
            // With no XML, the form shows only the Excel row and the message below.
            if (string.IsNullOrEmpty(customUI))
            {
                status.Text = "GetCustomUI 没有返回功能区";
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(customUI);
            XmlElement root = doc.DocumentElement;
            // Names the callback that turns an image attribute into a picture. When it is absent,
            // Call returns null and ToImage gives no image.
            string loadImage = root.GetAttribute("loadImage");
            // Matching on local-name() ignores the customUI namespace, so groups and context menus
            // are found at any depth whatever prefix the XML uses.
            foreach (XmlElement group in root.SelectNodes("//*[local-name()='group' or local-name()='contextMenu']"))
            {
                // one line per group: its name, then its controls
                Control last = new Label { Text = (group.GetAttribute("label") + group.GetAttribute("idMso")).Trim(), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
                ribbon.Controls.Add(last);
                // Only direct element children are looked at. Anything other than a button or
                // comboBox reaches the continue below, so it is neither shown nor refreshed.
                foreach (XmlElement e in group.ChildNodes.OfType<XmlElement>())
                {
                    // The item is built before its control so the event lambdas below can capture
                    // it.
                    Item item = new Item { Element = e, Ribbon = new RibbonControl(e.GetAttribute("id")) };
                    if (e.LocalName == "button")
                    {
                        Button button = new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageAboveText };
                        if (e.HasAttribute("image"))
                            button.Image = ToImage(Call(loadImage, e.GetAttribute("image")));
                        // Act invokes onAction with the control, then refreshes the title, since
                        // an action may open or switch workbooks.
                        button.Click += (s, a) => Act(e.GetAttribute("onAction"), item.Ribbon);
                        item.Control = button;
                    }
                    else if (e.LocalName == "comboBox")
                    {
                        // Owner drawing lets DrawItem paint each item's image before its text.
                        ComboBox combo = new ComboBox { Width = 140, DrawMode = DrawMode.OwnerDrawFixed };
                        // Keyed by label: with duplicate labels the last image wins, and an item
                        // without an image maps to null.
                        Dictionary<string, Image> images = new Dictionary<string, Image>();
                        foreach (XmlElement i in e.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == "item"))
                        {
                            combo.Items.Add(i.GetAttribute("label"));
                            images[i.GetAttribute("label")] = i.HasAttribute("image") ? ToImage(Call(loadImage, i.GetAttribute("image"))) : null;
                        }
                        combo.DrawItem += (s, a) =>
                        {
                            a.DrawBackground();
                            // A negative index means there is no item to paint, so only the
                            // background is drawn.
                            if (a.Index < 0)
                                return;
                            string text = (string)combo.Items[a.Index];
                            Image image = images[text];
                            if (image != null)
                                a.Graphics.DrawImage(image, a.Bounds.Left, a.Bounds.Top, a.Bounds.Height, a.Bounds.Height);
                            TextRenderer.DrawText(a.Graphics, text, a.Font, new Point(a.Bounds.Left + a.Bounds.Height + 2, a.Bounds.Top), a.ForeColor);
                        };
                        // SelectionChangeCommitted fires on a user's choice, not on a selection
                        // set in code; the chosen label is passed as onChange's text.
                        combo.SelectionChangeCommitted += (s, a) => Act(e.GetAttribute("onChange"), item.Ribbon, (string)combo.SelectedItem);
                        combo.KeyDown += (s, a) =>
                        {
                            // Enter sends the typed text, so values that are not in the list also
                            // reach onChange.
                            if (a.KeyCode == Keys.Enter)
                                Act(e.GetAttribute("onChange"), item.Ribbon, combo.Text);
                        };
                        // RefreshRibbon writes the label into this caption rather than into the
                        // combo, whose Text is the entered value.
                        item.Caption = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
                        ribbon.Controls.Add(item.Caption);
                        item.Control = combo;
                    }
                    else
                        continue;
                    // last tracks the group's final control so the flow break lands after it. A
                    // group with no shown controls breaks after its label.
                    ribbon.Controls.Add(last = item.Control);
                    items.Add(item);
                }
                ribbon.SetFlowBreak(last, true);
            }
            // onLoad runs only after every control exists, so an Invalidate from inside it
            // refreshes all of them. RefreshRibbon then fills in the first labels, states and
            // images.
            Call(root.GetAttribute("onLoad"), this);
            RefreshRibbon();
        }

        /// <summary>Office's callback call: the add-in's public method of that name, its failures swallowed.</summary>
        private object Call(string name, params object[] args)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            // Matches on name and parameter count only, among public methods, and takes the first
            // match.
            MethodInfo method = addin.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null)
            {
                status.Text = "找不到回调 " + name;
                return null;
            }
            try
            {
                // Exceptions thrown by the callback arrive wrapped in TargetInvocationException;
                // the inner one is reported and null is returned, as for a missing callback.
                return method.Invoke(addin, args);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(name + ": " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                return null;
            }
        }

        private void Act(string name, params object[] args)
        {
            Call(name, args);
            RefreshTitle();
        }

        /// <summary>An OLE picture from getImage / loadImage as an Image; none for an imageMso name or under Mono.</summary>
        private static Image ToImage(object picture)
        {
            // Anything that is not an OLE picture, including null from a missing or failing
            // callback, gives no image.
            if (!(picture is stdole.IPictureDisp))
                return null;
            try
            {
                return OleCreateConverter.PictureDispToImage((stdole.IPictureDisp)picture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void RefreshTitle()
        {
            // ActiveWorkbook is null once every workbook is closed, and the title then falls back
            // to "Excel".
            Text = excel.ActiveWorkbook != null ? excel.ActiveWorkbook.FullName : "Excel";
        }

        /// <summary>Asks the add-in again for every label, enabled state and dynamic image.</summary>
        private void RefreshRibbon()
        {
            foreach (Item item in items)
            {
                XmlElement e = item.Element;
                // The as cast turns a non-string or null callback result into null, which becomes
                // an empty label. A missing static label attribute also gives an empty label.
                string label = e.HasAttribute("getLabel") ? Call(e.GetAttribute("getLabel"), item.Ribbon) as string : e.GetAttribute("label");
                (item.Caption ?? item.Control).Text = (label ?? "").Trim();
                object enabled = e.HasAttribute("getEnabled") ? Call(e.GetAttribute("getEnabled"), item.Ribbon) : e.GetAttribute("enabled") != "false";
                // Only an explicit false disables a control: a null or non-bool callback result
                // leaves it enabled, as does any enabled attribute other than "false".
                item.Control.Enabled = !(enabled is bool) || (bool)enabled;
                // Dynamic images are applied to buttons only; combo-box item images come solely
                // from loadImage when the ribbon is built.
                if (e.HasAttribute("getImage") && item.Control is Button)
                    ((Button)item.Control).Image = ToImage(Call(e.GetAttribute("getImage"), item.Ribbon));
            }
        }

        void Office.IRibbonUI.Invalidate()
        {
            // Every control is asked again, not just one, since the form keeps no per-control
            // invalidation.
            RefreshRibbon();
        }

        /// <summary>
        /// The form has no tabs, so activating one only shows its id in the status line and brings
        /// the window to the front.
        /// </summary>
        public void ActivateTab(string ControlID)
        {
            status.Text = "选项卡 " + ControlID;
            Activate();
        }
    }
}
