/*
 * Adds design-time behaviour to EkUDFList. Initialize first lets the base designer bind the
 * component, then fetches designer services and subscribes handlers to the change, selection and
 * active-designer events; Dispose removes the same subscriptions. The "Functions ..." verb opens a
 * FunctionsForm for the list, or brings the one already stored on the list forward. When the
 * designer is disposed while the host is not loading, it unlinks every report that points at this
 * list and destroys the list's function components through the host.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.ComponentModel;
using System.Windows.Forms;
using System.ComponentModel.Design.Serialization;
using EkRtfBase;

using EkFunc;

namespace EkFunc
{
    public class EkUDFListDesigner : ComponentDesigner
    {
        internal DesignerVerbCollection actions;
        public IComponentChangeService changeService;
        public IDesignerEventService eventService;
        public IDesignerHost host;
        public IDesignerOptionService optionService;
        public IEventBindingService eventBindingService;
        public IReferenceService referenceService;
        public ISelectionService selectionService;

        public void ChangeFunctions(object sender, EventArgs e)
        {
            // When no shadow value is set, ShadowProperties returns the component's own Functions
            // value. The collection's EkUDFList then leads back to the component being designed.
            EkUDFList list = ((ShadowProperties["Functions"]) as EkUDFCollection).EkUDFList;
            // A form already stored on the list is only activated, so repeated verb clicks do not
            // open a second window. A new form is linked both to the list and to this designer
            // before it is shown.
            if (list.DesignerForm != null)
                list.DesignerForm.Activate();
            else
            {
                EkFuncListForm.FunctionsForm frm = new EkFuncListForm.FunctionsForm();
                frm.ParentComponent = list;
                list.DesignerForm = frm;
                frm.OwnerDesigner = this;
                frm.Text = frm.ParentComponent.ToString() + " Functions";
                frm.Show();
            }
        }
        [Browsable(false)]
        public override DesignerVerbCollection Verbs
        {
            get
            {
                // The verb collection is built on first request and cached, so the host sees the
                // same collection on every later request.
                if (actions == null)
                {
                    actions = new DesignerVerbCollection();
                    actions.Add(new DesignerVerb("Functions ...", new EventHandler(ChangeFunctions)));
                }
                return actions;
            }
        }

        // EVENT HANDLERS //////////////////////////////////////////////////////////
        internal void eventService_ActiveDesignerChanged(object sender, ActiveDesignerEventArgs e)
        {
            if (e.NewDesigner == null)
                return;
            IDesignerHost newHost = e.NewDesigner;
        }

        internal void ChangeService_ComponentChanged(object sender, ComponentChangedEventArgs e)
        {
            string change = String.Format("{0}, {1}", e.Component, e.Member);
        }

        internal void ChangeService_ComponentAdded(object sender, ComponentEventArgs e)
        {
        }

        internal void ChangeService_ComponentRemoved(object sender, ComponentEventArgs e)
        {
        }

        internal void ChangeService_ComponentRemoving(object sender, ComponentEventArgs e)
        {
        }

        internal void selectionService_SelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Any service the host does not provide stays null. Only the change, selection and event
        /// services get handlers, and each subscription made here is undone in Dispose.
        /// </summary>
        internal void InitializeServices()
        {
            changeService = (IComponentChangeService)GetService(typeof(IComponentChangeService));
            if (changeService != null)
            {
                changeService.ComponentChanged += new ComponentChangedEventHandler(ChangeService_ComponentChanged);
                changeService.ComponentAdded += new ComponentEventHandler(ChangeService_ComponentAdded);
                changeService.ComponentRemoved += new ComponentEventHandler(ChangeService_ComponentRemoved);
                changeService.ComponentRemoving += new ComponentEventHandler(ChangeService_ComponentRemoving);
            }

            selectionService = (ISelectionService)GetService(typeof(ISelectionService));
            if (selectionService != null)
            {
                selectionService.SelectionChanged += new EventHandler(selectionService_SelectionChanged);
            }

            eventService = (IDesignerEventService)GetService(typeof(IDesignerEventService));
            if (eventService != null)
            {
                eventService.ActiveDesignerChanged += new ActiveDesignerEventHandler(eventService_ActiveDesignerChanged);
            }

            // Dispose reads host.Loading, so it expects Initialize, and with it this method, to
            // have run first.
            host = (IDesignerHost)GetService(typeof(IDesignerHost));
            optionService = (IDesignerOptionService)GetService(typeof(IDesignerOptionService));
            eventBindingService = (IEventBindingService)GetService(typeof(IEventBindingService));
            referenceService = (IReferenceService)GetService(typeof(IReferenceService));
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Skipped while the host reports Loading, so references and function components
                // are cleared only when the designer goes away outside of a load.
                if (!host.Loading)
                    ClearEkRtfReferences();

                if (changeService != null)
                {
                    // Removing with a newly created delegate works because delegates compare equal
                    // when their target and method match.
                    changeService.ComponentChanged -= new ComponentChangedEventHandler(ChangeService_ComponentChanged);
                    changeService.ComponentAdded -= new ComponentEventHandler(ChangeService_ComponentAdded);
                    changeService.ComponentRemoved -= new ComponentEventHandler(ChangeService_ComponentRemoved);
                    changeService.ComponentRemoving -= new ComponentEventHandler(ChangeService_ComponentRemoving);
                }

                if (eventService != null)
                {
                    eventService.ActiveDesignerChanged -= new ActiveDesignerEventHandler(eventService_ActiveDesignerChanged);
                }

                if (selectionService != null)
                {
                    selectionService.SelectionChanged -= new EventHandler(selectionService_SelectionChanged);
                }
            }
            base.Dispose(disposing);
        }

        public override void Initialize(IComponent component)
        {
            // base.Initialize must come first, because GetService in InitializeServices goes
            // through the component's site, which the base designer records.
            base.Initialize(component);
            InitializeServices();
        }
        internal void ClearEkRtfReferences()
        {
            if (referenceService == null)
                return;

            // Reaches the list through its collection, the same way ChangeFunctions does.
            EkUDFCollection functions = ShadowProperties["Functions"] as EkUDFCollection;

            EkUDFList udf_comp = functions.EkUDFList;
            // GetReferences returns the components of type EkBaseReport that the reference service
            // knows. The loop bound treats a null result as an empty one.
            Object[] reports = referenceService.GetReferences(typeof(EkBaseReport));
            // Remove every link to the EkUDFList component 
            for (int I = 0; I < (reports != null ? reports.Length : 0); I++)
            {
                // Only reports whose UDFList is this very list are reset to null; every other
                // report keeps its link.
                if ( Object.Equals((reports[I] as EkBaseReport).UDFList, udf_comp) )
                    (reports[I] as EkBaseReport).UDFList = null;
            }
            // Remove the contained objects from working memory 
            for (int I = 0; I <= functions.Count - 1; I++)
                host.DestroyComponent(functions[I]);
        }

    }
}
