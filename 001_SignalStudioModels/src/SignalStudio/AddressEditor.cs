/*
 * Lets a property grid pick an address from a drop-down of the recent addresses' texts: EditValue
 * shows a list with the current value preselected, waits until the drop-down closes, and returns
 * the item then selected.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace SignalStudio
{
    /// <summary>
    /// Drop-down editor of an instrument address: picks one of the recently used addresses.
    /// </summary>
    public class AddressEditor : UITypeEditor
    {
        public ModelCollection<TextModel> RecentAddresses { get; set; }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var service = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Without an editor service or any recent address there is nothing to show, so the
            // value comes back unchanged.
            if (service == null || RecentAddresses == null || RecentAddresses.Count == 0)
            {
                return value;
            }

            var list = new ListBox { BorderStyle = BorderStyle.None };
            list.Items.AddRange(RecentAddresses.Select(x => (object)x.Text).ToArray());
            list.SelectedItem = value;
            list.Click += (sender, e) => service.CloseDropDown();
            service.DropDownControl(list);

            // A click closes the drop-down, but any way of closing it ends here; if nothing is
            // selected at that point, the old value is kept.
            return list.SelectedItem ?? value;
        }
    }
}
