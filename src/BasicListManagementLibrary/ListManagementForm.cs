using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace BasicListManagementLibrary
{
    /// <summary>
    /// Shows the items of a list and lets the user add and remove them; the list is edited in place
    /// </summary>
    public class ListManagementForm : Form
    {
        /// <summary>
        /// Asks for a new item; null adds nothing
        /// </summary>
        public delegate object AddItemDeleg();

        public AddItemDeleg AddItem;

        private ArrayList items;
        private ListBox listBox = new ListBox();

        public ListManagementForm(string title, ArrayList items)
        {
            this.items = items;
            this.Text = title;
            this.ClientSize = new Size(420, 240);
            this.listBox.Location = new Point(10, 10);
            this.listBox.Size = new Size(310, 220);
            this.listBox.Items.AddRange(items.ToArray());
            this.Controls.Add(this.listBox);

            this.AddButton("Add...", 10, new EventHandler(this.AddClick));
            this.AddButton("Remove", 45, new EventHandler(this.RemoveClick));
            Button closeButton = this.AddButton("Close", 205, null);
            closeButton.DialogResult = DialogResult.Cancel;
            this.CancelButton = closeButton;
        }

        private Button AddButton(string text, int top, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = new Point(330, top);
            button.Width = 80;

            if (click != null)
            {
                button.Click += click;
            }

            this.Controls.Add(button);

            return button;
        }

        private void AddClick(object sender, EventArgs e)
        {
            object item = this.AddItem != null ? this.AddItem() : null;

            if (item != null)
            {
                this.items.Add(item);
                this.listBox.Items.Add(item);
            }
        }

        private void RemoveClick(object sender, EventArgs e)
        {
            int index = this.listBox.SelectedIndex;

            if (index >= 0)
            {
                this.items.RemoveAt(index);
                this.listBox.Items.RemoveAt(index);
            }
        }
    }
}
