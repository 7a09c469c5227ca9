/*
 * Holds a collection of user-defined function entries as a designable component. Both constructors
 * build the Components container and then a new EkUDFCollection that refers back to this list.
 * FindFunction looks up an entry in that collection by name. DesignerForm keeps the editing window
 * that the designer opens for this list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Design; // DESIGNER

using EkRtfBase;
using EkRtfStream;
using EkFuncListForm;

namespace EkFunc
{
    /// EkUDFList ///

    [ToolboxItem(true)]
    [Designer(typeof(EkUDFListDesigner))]
    [ToolboxBitmap(typeof(EkUDFList))]
    public class EkUDFList : Component
    {
        private System.ComponentModel.Container Components;

        internal EkUDFCollection FFunctions;
        internal FunctionsForm FDesignerForm;
        protected internal bool Disposed_;

        protected override void Dispose(bool Disposing)
        {
            if (Disposing && Components != null)
                Components.Dispose();
            base.Dispose(Disposing);
        }

        protected internal int GetCount()
        {
            return Functions.Count;
        }

        private void InitializeComponent()
        {
            this.Components = new System.ComponentModel.Container();
        }

        internal void CommonCreate()
        {
            // The collection receives this list, and the designer later reads it back through the
            // collection's EkUDFList property.
            FFunctions = new EkUDFCollection(this);
            FDesignerForm = null;
        }

        /// <summary>
        /// Disposed_ turns a second call into a no-op. Dispose() ends in Dispose(true), which
        /// disposes the Components container.
        /// </summary>
        public virtual void Destroy()
        {
            if (Disposed_)
                return;
            Dispose();
            Disposed_ = true;
        }

        /// <summary>
        /// Returns the index of the first entry whose trimmed, upper-cased name equals the trimmed,
        /// upper-cased Name, or -1 if none does. Entries with a null name are skipped, and Name
        /// must not be null. For example, "  sum " matches an entry named "Sum ".
        /// </summary>
        public int FindFunction(string Name)
        {
            int result;
            int I;

            Name = Name.ToUpper().Trim();
            result = -1;
            for (I = 0; I <= Functions.Count - 1; I++)
            {
                String functionName = Functions[I].FunctionName;
                if (functionName != null && 
                    string.Compare(Name, functionName.Trim().ToUpper() ) == 0)
                {
                    result = I;
                    break;
                }
            }
            return result;
        }
      
        public EkUDFList()
            : base()
        {
            InitializeComponent();
            CommonCreate();
        }

        public EkUDFList(System.ComponentModel.IContainer Container)
        {
            // Adding to Container first sites the component there, before its fields are built.
            Container.Add(this);
            InitializeComponent();
            CommonCreate();
        }
        /// PUBLIC ///

        #region Properties
        [Browsable(false)]
        public int Count
        {
            get { return GetCount(); }
        }

        [Browsable(false)]
        public FunctionsForm DesignerForm
        {
            get { return FDesignerForm; }
            set { FDesignerForm = value; }
        }

        /// <summary>
        /// Content visibility makes the designer serialize the collection's items instead of
        /// assigning a new collection object.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public EkUDFCollection Functions
        {
            get { return FFunctions; }
            set { FFunctions = value; }
        }
        #endregion
    }
}
