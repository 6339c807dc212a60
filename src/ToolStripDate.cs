/*
 * Hosts a DateTimePicker on a tool strip at a fixed 110 by 20 size, and exposes its date as Value.
 */
using System;
using System.Windows.Forms;

namespace EvreMex.Plugin.Schedular
{
    public class ToolStripDate : ToolStripControlHost
    {
        private DateTimePicker picker;

        public ToolStripDate()
            : base(new DateTimePicker())
        {
            this.AutoSize = false;
            this.Size = new System.Drawing.Size(110, 20);
        }

        protected override void OnSubscribeControlEvents(Control control)
        {
            // Value reads this field, so it works only after this override has run.
            picker = control as DateTimePicker;
            picker.Format = DateTimePickerFormat.Long ;
            base.OnSubscribeControlEvents(control);
        }
        public DateTime Value
        {
            get { return picker.Value; }
            set { picker.Value = value; }
        }
    }
}
