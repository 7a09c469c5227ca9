using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EkFunc;
using EkFuncListForm;
using Xunit;

namespace EkRtf.Tests
{
	[CollectionDefinition("Designer", DisableParallelization = true)]
	public class DesignerCollection
	{
	}

	/// <summary>
	/// Drives the Functions dialog that EkUDFListDesigner's verb opens, with the framework's
	/// DesignSurface as the designer host (run under xvfb-run), on its own: Mono's
	/// Windows Forms driver is shared by the whole process.
	/// </summary>
	[Collection("Designer")]
	public class DesignerTests
	{
		static readonly string SettingsHome = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-home");

		static DesignerTests()
		{
			// The dialog keeps its place in the user settings, which Mono writes under
			// $XDG_DATA_HOME: an empty folder of the tests' own keeps leftovers out.
			if (Directory.Exists(SettingsHome))
				Directory.Delete(SettingsHome, true);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", SettingsHome);
		}

		/// <summary>
		/// An EkUDFList on a design surface (the surface needs a Form as root), with its
		/// functions made through the host and the dialog opened by the designer's verb.
		/// </summary>
		sealed class Dialog : IDisposable
		{
			public DesignSurface Surface = new DesignSurface(typeof(Form));
			public IDesignerHost Host;
			public ISelectionService Selection;
			public EkUDFList List;
			public FunctionsForm Form;
			public ListView View;

			public Dialog(params string[] names)
			{
				Host = (IDesignerHost)Surface.GetService(typeof(IDesignerHost));
				Selection = (ISelectionService)Surface.GetService(typeof(ISelectionService));
				// Mono's form designer draws a frame around each selected component, taken as a
				// Control, and throws on a function: its listener comes off the selection service.
				object ui = Surface.GetService(typeof(System.Windows.Forms.Design.ControlDesigner).Assembly.GetType("System.Windows.Forms.Design.IUISelectionService"));
				Selection.SelectionChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), ui, "OnSelectionChanged");
				List = (EkUDFList)Host.CreateComponent(typeof(EkUDFList));
				foreach (string n in names)
				{
					EkUDF f = (EkUDF)Host.CreateComponent(typeof(EkUDF));
					f.FunctionName = n;
					List.Functions.Add(f);
				}
				Open();
			}

			public void Open()
			{
				Host.GetDesigner(List).Verbs[0].Invoke();
				Form = List.DesignerForm;
				View = Form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<ListView>()).Single();
				Application.DoEvents();
			}

			public void Click(string text)
			{
				Form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == text).PerformClick();
				Application.DoEvents();
			}

			/// <summary>
			/// Presses and releases a key in the list. SendKeys needs an active window, which
			/// Xvfb without a window manager never has, so the messages go to the list's window
			/// procedure, from where the form's key preview takes them.
			/// </summary>
			public void Key(Keys k)
			{
				MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
				foreach (int msg in new[] { 0x100, 0x101 })
					wndProc.Invoke(View, new object[] { Message.Create(View.Handle, msg, (IntPtr)(int)k, IntPtr.Zero) });
				Application.DoEvents();
			}

			public void Select(int n)
			{
				View.Items[n].Selected = true;
				Application.DoEvents();
			}

			public string Items
			{
				get { return string.Join(",", View.Items.Cast<ListViewItem>().Select(i => i.Text)); }
			}

			public string Functions
			{
				get { return string.Join(",", List.Functions.Cast<EkUDF>().Select(f => f.FunctionName)); }
			}

			public void Dispose()
			{
				if (!Form.IsDisposed)
					Form.Close();
				Surface.Dispose();
			}
		}

		[Fact]
		public void AddNamesNewFunctionsThroughTheHost()
		{
			using (Dialog d = new Dialog("UDF3"))
			{
				Assert.Equal("UDF3", d.Items);
				d.Click("Add");
				d.Click("Add");
				Assert.Equal("UDF3,UDF2,UDF4", d.Items);
				Assert.Equal("UDF3,UDF2,UDF4", d.Functions);
				foreach (EkUDF f in d.List.Functions)
					Assert.Contains(f, d.Host.Container.Components.Cast<object>());
				Assert.Equal(2, d.View.SelectedIndices[0]);
				Assert.Same(d.List.Functions[2], d.Selection.PrimarySelection);
			}
		}

		[Fact]
		public void RemoveUpAndDownChangeFunctionsAndListTogether()
		{
			using (Dialog d = new Dialog("A", "B", "C"))
			{
				EkUDF c = d.List.Functions[2];
				d.Select(2);
				Assert.Same(c, d.Selection.PrimarySelection);
				d.Click("Move Up");
				Assert.Equal("A,C,B", d.Items);
				Assert.Equal("A,C,B", d.Functions);
				d.Click("Move Up");
				d.Click("Move Up");
				Assert.Equal("C,A,B", d.Functions);
				Assert.Same(c, d.Selection.PrimarySelection);
				d.Click("Move Down");
				d.Click("Move Down");
				d.Click("Move Down");
				Assert.Equal("A,B,C", d.Items);
				Assert.Equal("A,B,C", d.Functions);
				d.Select(1);
				d.Click("Remove");
				Assert.Equal("A,C", d.Items);
				Assert.Equal("A,C", d.Functions);
				Assert.Equal(1, d.View.SelectedIndices[0]);
				d.Click("Remove");
				Assert.Equal("A", d.Items);
				Assert.Equal("A", d.Functions);
				Assert.DoesNotContain(c, d.Host.Container.Components.Cast<object>());
				Assert.Same(d.List.Functions[0], d.Selection.PrimarySelection);
			}
		}

		[Fact]
		public void InsertDeleteAndEscapeKeysDoWhatTheButtonsDo()
		{
			using (Dialog d = new Dialog("UDF1"))
			{
				d.Key(Keys.Insert);
				Assert.Equal("UDF1,UDF2", d.Items);
				Assert.Equal("UDF1,UDF2", d.Functions);
				d.Select(0);
				d.Key(Keys.Delete);
				Assert.Equal("UDF2", d.Items);
				Assert.Equal("UDF2", d.Functions);
				d.Key(Keys.Escape);
				Assert.True(d.Form.IsDisposed);
			}
		}

		[Fact]
		public void RenamingAFunctionRenamesItsItem()
		{
			using (Dialog d = new Dialog("A", "B"))
			{
				d.List.Functions[1].FunctionName = "Total";
				Assert.Equal("A,Total", d.Items);
			}
		}

		[Fact]
		public void ClosingKeepsThePlaceForTheNextOpening()
		{
			using (Dialog d = new Dialog("A"))
			{
				FunctionsForm first = d.Form;
				first.Location = new Point(123, 134);
				first.Size = new Size(345, 256);
				d.Click("Close");
				Assert.True(first.IsDisposed);
				string saved = File.ReadAllText(Directory.GetFiles(SettingsHome, "user.config", SearchOption.AllDirectories).Single());
				Assert.Contains("<value>123, 134</value>", saved);
				Assert.Contains("<value>345, 256</value>", saved);
				d.Open();
				Assert.NotSame(first, d.Form);
				Assert.Equal(new Point(123, 134), d.Form.Location);
				Assert.Equal(new Size(345, 256), d.Form.Size);
				Assert.Equal("A", d.Items);
			}
		}
	}
}
