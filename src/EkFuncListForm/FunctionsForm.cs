/*
 * Edits the Functions list of an EkUDFList at design time, keeping ListView1's items in the same
 * order as that list so that an item's index is also its index into Functions. ParentComponent and
 * OwnerDesigner must be set before the form loads: Load fills the view from ParentComponent, and
 * the buttons reach the designer host and selection service through OwnerDesigner. Add and Remove
 * create and destroy EkUDF components through the host, while Up and Down swap neighbouring
 * entries in both the list and the view. Window bounds are read from settings on load and written
 * back on closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace EkFuncListForm
{
    public partial class FunctionsForm : Form
    {
        /// <summary>
        /// Backing field for ParentComponent; every handler casts it to EkFunc.EkUDFList, so it
        /// must hold one.
        /// </summary>
        internal object FParentComponent;
        internal ComponentDesigner FOwnerDesigner;
        public FunctionsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies Functions[n].FunctionName into item n so a rename made elsewhere shows in the
        /// list; an n at or past the item count is ignored.
        /// </summary>
        public void SelectedChanged(int n)
        {
            EkFunc.EkUDFList fl = (EkFunc.EkUDFList)ParentComponent;
            if ((fl.Functions != null) && (ListView1.Items.Count > n))
            {
                ListView1.Items[n].Text = fl.Functions[n].FunctionName;
            }
        }
         
        [Browsable(false)]    
        public object ParentComponent
        {
            get { return FParentComponent; }
            set { FParentComponent = value; }
        }

        [Browsable(false)]    
        public ComponentDesigner OwnerDesigner
        {
            get { return FOwnerDesigner; }
            set { FOwnerDesigner = value; }
        }
        private void AddBtn_Click(object sender, EventArgs e)
        {
            EkFunc.EkUDFListDesigner fDesigner = OwnerDesigner as EkFunc.EkUDFListDesigner;  
            EkFunc.EkUDFList fl = (EkFunc.EkUDFList)ParentComponent;
            // The name search starts at count + 1 and steps up until FindFunction finds no match:
            // with UDF1, UDF2 and UDF4 present, n starts at 4, UDF4 is taken, and the result is
            // UDF5.
            int n = fl.Functions.Count + 1;
            string s = "UDF" + n.ToString().Trim();
            for (; (fl.FindFunction(s) > -1); s = "UDF" + n.ToString().Trim()) n++;
            // Created through the designer host so the component joins the designer's container;
            // RemoveBtn_Click undoes this with DestroyComponent.
            EkFunc.EkUDF udf = (EkFunc.EkUDF)fDesigner.host.CreateComponent(typeof(EkFunc.EkUDF));
            udf.FunctionName = s;
            udf.ArgMinCount = 0;
            udf.ArgMaxCount = 0;
            fl.Functions.Add(udf);
            // Appended at the end to match the Add to Functions above, so indices stay aligned;
            // selecting it raises SelectedIndexChanged, which selects the new component in the
            // designer.
            ListViewItem lvi = ListView1.Items.Add(udf.FunctionName);
            if (lvi != null)
            {
                lvi.Selected = true;
                lvi.Focused = true;
            }
            ListView1.Focus();
        }

        private void ListView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changing the selection can fire this event while nothing is selected, hence the
            // early return.
            if (ListView1.SelectedIndices.Count == 0) return;
            int n = ListView1.SelectedIndices[0];
            EkFunc.EkUDFListDesigner fDesigner = OwnerDesigner as EkFunc.EkUDFListDesigner;
            System.Collections.ArrayList al = new System.Collections.ArrayList();
            al.Add((ParentComponent as EkFunc.EkUDFList).Functions[n]);
            // Hands the chosen EkUDF to the designer's selection service so it becomes the
            // designer's selected component.
            fDesigner.selectionService.SetSelectedComponents(al);
        }
        private void RemoveBtn_Click(object sender, EventArgs e)
        {
            if (ListView1.SelectedIndices.Count == 0) return;
            int n = ListView1.SelectedIndices[0];
            EkFunc.EkUDFListDesigner fDesigner = OwnerDesigner as EkFunc.EkUDFListDesigner;
            EkFunc.EkUDFList fl = (EkFunc.EkUDFList)ParentComponent;
            // The component is taken out of Functions before the host destroys it.
            if (fDesigner.host != null && fl.Functions != null && fl.Functions.Count > n)
            {
                System.ComponentModel.Component c = fl.Functions[n];
                fl.Functions.Remove(fl.Functions[n]);
                if (c != null) fDesigner.host.DestroyComponent(c);
            }
            ListView1.Items.RemoveAt(n);
            int cnt = ListView1.Items.Count;
            // After removal the same index is reselected if it still exists, otherwise the one
            // before: removing index 2 of three items leaves a count of 2, so n becomes 1.
            if (cnt > 0)
            {
                if (cnt > n)
                {
                    ListView1.Items[n].Selected = true;
                    ListView1.Items[n].Focused = true;
                }
                else
                {
                    n--;
                    if (cnt > n)
                    {
                        ListView1.Items[n].Selected = true;
                        ListView1.Items[n].Focused = true;
                    }
                }
            }
        }

        private void UpBtn_Click(object sender, EventArgs e)
        {
            if (ListView1.SelectedIndices.Count == 0) return;
            int ind = ListView1.SelectedIndices[0];
            // The first item cannot move up.
            if (ind == 0) return;
            int dest = ind - 1;
            EkFunc.EkUDFList fl = (EkFunc.EkUDFList)ParentComponent;
            // Functions is swapped first, then the item texts, so the view and the list stay in
            // the same order.
            EkFunc.EkUDF displaced = fl.Functions[dest];
            EkFunc.EkUDF moved = fl.Functions[ind];
            fl.Functions[ind] = displaced;
            fl.Functions[dest] = moved;
            string s = ListView1.Items[ind].Text;
            ListView1.Items[ind].Text = ListView1.Items[dest].Text;
            ListView1.Items[dest].Text = s;
            // The selection follows the moved item to its new index.
            ListView1.Items[dest].Selected = true;
            ListView1.Items[dest].Focused = true;
        }

        private void DownBtn_Click(object sender, EventArgs e)
        {
            if (ListView1.SelectedIndices.Count == 0) return;
            int ind = ListView1.SelectedIndices[0];
            int cnt = ListView1.Items.Count;
            // The last item cannot move down.
            if (ind == (cnt - 1)) return;
            int dest = ind + 1;
            EkFunc.EkUDFList fl = (EkFunc.EkUDFList)ParentComponent;
            EkFunc.EkUDF displaced = fl.Functions[dest];
            EkFunc.EkUDF moved = fl.Functions[ind];
            fl.Functions[ind] = displaced;
            fl.Functions[dest] = moved;
            string s = ListView1.Items[ind].Text;
            ListView1.Items[ind].Text = ListView1.Items[dest].Text;
            ListView1.Items[dest].Text = s;
            ListView1.Items[dest].Selected = true;
            ListView1.Items[dest].Focused = true;
        }

        private void CloseBtn_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void FunctionsForm_Load(object sender, EventArgs e)
        {
            // Restores the bounds saved by FunctionsForm_FormClosing.
            Point P = EkRtf_ClassLibrary.Properties.Settings.Default.WindowLocation;
            if (P != null)
            {
                this.Location = P;
            }
            Size S = EkRtf_ClassLibrary.Properties.Settings.Default.WindowSize;
            if (S != null)
            {
                this.Size = S;
            }
            EkFunc.EkUDFList fl = (EkFunc.EkUDFList)ParentComponent;
            // With no Functions the method returns before Clear, so the view keeps the item added
            // in InitializeComponent.
            if (fl.Functions == null) return;
            int n = fl.Functions.Count;
            ListView1.Items.Clear();
            for (int i = 0; i < n; i++)
            {
                ListView1.Items.Add(fl.Functions[i].FunctionName);
            }
            ListView1.Focus();
        }

        private void FunctionsForm_KeyUp(object sender, KeyEventArgs e)
        {
            // KeyPreview is on, so these keys reach the form even while the list has focus: Insert
            // adds, Delete removes, Escape closes.
            if (e.KeyCode == Keys.Insert) AddBtn_Click(sender, e);
                else if (e.KeyCode == Keys.Delete) RemoveBtn_Click(sender, e);
                    else if (e.KeyCode == Keys.Escape) CloseBtn_Click(sender, e);
        }

        private void FunctionsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When the form is minimized or maximized, RestoreBounds gives its normal-state
            // bounds, so those are what gets stored.
            EkRtf_ClassLibrary.Properties.Settings.Default.WindowLocation = (this.WindowState == FormWindowState.Normal) ? this.Location : this.RestoreBounds.Location;
            if (this.WindowState == FormWindowState.Normal)
            {
                EkRtf_ClassLibrary.Properties.Settings.Default.WindowSize = this.Size;
            }
            else
            {
                EkRtf_ClassLibrary.Properties.Settings.Default.WindowSize = this.RestoreBounds.Size;
            }

            // Persists the settings so the next Load can read them.
            EkRtf_ClassLibrary.Properties.Settings.Default.Save();
        }

    }
}
