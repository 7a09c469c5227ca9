using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EkRtfBase;
using EkRtfCons;

namespace EkFunc
{
	// Summary:
	//     An EkUDFEventArgs is argument for functions OnCalculate and OnCalc.
	//

	public class EkUDFEventArgs : System.EventArgs
	{
		//     An array of UDF arguments.
		public object[] Args;

		//     Array of UDF arguments count.
		public int ArgCount;

		//     A result of UDF which is inserted to the report.
		public object UDFResult;
	}


	// Summary:
	//     An EkUDF is a class for generic user defined functions.
	//
	// Remarks:
	// A function is identified by its FunctionName. When the report needs the value
	// of the function, the OnCalculate event is raised with the function arguments
	// and the handler writes the return value to EkUDFEventArgs.UDFResult.

	[Serializable]
	[ToolboxItem(false), DesignTimeVisible(false)]
	public class EkUDF : Component
	{
		internal EkUDFOnCalculate FOnCalculate = null;
		public EkUDF()
		{
			FOnCalculate = null;
			FOwnerCollection = null;
			FArgMinCount = 0;
			FArgMaxCount = 0;
			FResultType = EkUDFResultType.udfrEkReportVariable;
		}
		internal EkUDFCollection FOwnerCollection;
		public EkUDF(EkUDFCollection OwnerCollection_)
		{
			this.FOnCalculate = null;
			this.FOwnerCollection = OwnerCollection_;
			FArgMinCount = 0;
			FArgMaxCount = 0;
			FResultType = EkUDFResultType.udfrEkReportVariable;
		}
		internal string FName;
		internal ushort FArgMinCount;
		internal ushort FArgMaxCount;
		internal EkUDFResultType FResultType;

		/// <summary>
		/// Letters and underscores are allowed anywhere, but digits are not allowed first. For
		/// example, "a1" and "_x" pass while "1a" and "a-b" fail. An empty string passes.
		/// </summary>
		protected internal bool CheckName(string s)
		{
			bool result = true;
			int len = s.Length;
			char c;

			for (int i = 0; i < len; i++)
			{
				c = s[i];

				if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_' || (c >= '0' && c <= '9') && i > 0))
				{
					result = false;
					break;
				}
			} // for

			return result;
		}

		/// <summary>
		/// Raising the minimum above the maximum lifts the maximum with it. With min 3 and max 1,
		/// max becomes 3.
		/// </summary>
		protected internal void SetArgMinCount(ushort Value)
		{
			if (FArgMinCount == Value)
				return;
			FArgMinCount = Value;
			if (FArgMaxCount < FArgMinCount)
				FArgMaxCount = FArgMinCount;
		}

		/// <summary>
		/// Lowering the maximum below the minimum pulls the minimum down. With max 1 and min 3, min
		/// becomes 1.
		/// </summary>
		protected internal void SetArgMaxCount(ushort Value)
		{
			if (FArgMaxCount == Value)
				return;
			FArgMaxCount = Value;
			if (FArgMinCount > FArgMaxCount)
				FArgMinCount = FArgMaxCount;
		}

		protected internal void SetName(string Value)
		{
			// The name is trimmed first, so " f " and "f" count as the same name.
			Value = Value.Trim();
			// An unchanged name returns early; a change of case only is not checked against the
			// list, so a function is never reported as a duplicate of itself.
			if (string.Compare(FName, Value) == 0)
				return;
			// The uniqueness check runs before the syntax check. An empty name skips both the
			// uniqueness and syntax checks.
			if (FOwnerCollection != null && string.Compare(FName, Value, true) != 0)
				FOwnerCollection.CheckExceptionExistingName(Value);
			if ((string.Compare(Value, "") > 0) && !this.CheckName(Value))
				throw new Exception("Illegal function name " + Value);
			FName = Value;
			// An open designer form is told which item changed, so its selection stays in step.
			if (FOwnerCollection != null)
				if (FOwnerCollection.EkUDFList.DesignerForm != null)
					FOwnerCollection.EkUDFList.DesignerForm.SelectedChanged(FOwnerCollection.IndexOf(this));
		}

		//     Gets procedure for OnCalculate event.
		[MethodImpl(MethodImplOptions.Synchronized)]
		public EkUDFOnCalculate get_OnCalculate()
		{
			return FOnCalculate;
		}

		//     Sets procedure for OnCalculate event.
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void set_OnCalculate(EkUDFOnCalculate Value)
		{
			FOnCalculate = Value;
		}

		// Summary:
		//     Defines OnCalculate event procedure of the function.
		//
		// Remarks:
		//     This event is called when the report needs the value of the function.
		//     The arguments are passed in an array and the result is set to a return variable.
		//
		// See Also:
		//     EkUDFEventArgs

		public event EkUDFOnCalculate OnCalculate
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add 
			{
				set_OnCalculate(value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove 
			{
				if (get_OnCalculate() != value)
					return;
				set_OnCalculate(null);
			}
		}

		// Summary:
		//     One of UDF parent collection EkUDFCollection instance object.
		//
		// Return Value:
		//     Instance of EkUDFCollection object, parent of UDF.

		[Browsable(false)]
		public EkUDFCollection OwnerCollection
		{
			get
			{
				return FOwnerCollection;
			}
		}

		//     A name of function property must respect naming conventions.
		//
		// Remarks:
		//     A function name defined and used in code is sensitive at small and 
		//     capital letters.

		[Browsable(true)]
		public string FunctionName
		{
			get
			{
				return FName;
			}
			set
			{
				SetName(value);
			}
		}

		// Summary:
		//     The minimal count of arguments.
		//
		// Remarks:
		//     To prevent errors in report, developers can check the minimal argument count
		//     and maximal argument count to run the function's code. 
		//
		// See Also:
		//     ArgMaxCount

		[Browsable(true)]
		public ushort ArgMinCount
		{
			get
			{
				return FArgMinCount;
			}
			set
			{
				SetArgMinCount(value);
			}
		}

		// Summary:
		//     The maximal count of arguments.
		//
		// Remarks:
		//     To preclude errors in report, developers can check minimal arguments count
		//     and maximal arguments count in the item for function's code. 
		//
		// See Also:
		//     ArgMinCount

		[Browsable(true)]
		public ushort ArgMaxCount
		{
			get
			{
				return FArgMaxCount;
			}
			set
			{
				SetArgMaxCount(value);
			}
		}

		// Summary:
		//     A type of function result.

		[Browsable(true)]
		public EkUDFResultType ResultType
		{
			get
			{
				return FResultType;
			}
			set
			{
				FResultType = value;
			}
		}

	}

	// Summary:
	//     An EkUDFCollection is a collection class of EkUDF class items			
	//         
	[Serializable]
	public class EkUDFCollection : System.Collections.CollectionBase
	{
		internal EkUDF GetEkUDF(int Index)
		{
			return (EkUDF)this.List[Index];
		}
		internal void SetEkUDF(int Index, EkUDF Value)
		{
			this.List[Index] = Value;
			Value.FOwnerCollection = this;
		}
		internal void VerifyType(object Value)
		{
			if (!(Value is EkUDF))
				throw new Exception("Invalid Type - EkUDF list item expected");
		}

		/// <summary>
		/// Every inserted item must be an EkUDF with a name not already used. Ownership is set here
		/// so later renames are checked against this collection.
		/// </summary>
		protected override void OnInsert(int Index, object Value)
		{
			this.VerifyType(Value);
			CheckExceptionExistingName((Value as EkUDF).FunctionName);
			(Value as EkUDF).FOwnerCollection = this;
		}

		protected override void OnRemove(int Index, object Value)
		{
			// The owner link is cleared, so a removed function no longer checks names against this
			// collection.
			base.OnRemove(Index, Value);
			(Value as EkUDF).FOwnerCollection = null;
		}

		protected override void OnSet(int Index, object OldValue, object NewValue)
		{
			this.VerifyType(NewValue);
		}

		protected override void OnValidate(object Value)
		{
			this.VerifyType(Value);
		}
		public int Add(EkUDF Value)
		{
			int result = -1;
			// Adding the same instance twice is ignored and returns -1 instead of an index.
			if (!(List.Contains(Value)))
			{
				result = this.List.Add(Value);
				Value.FOwnerCollection = this;
			}
			return result;
		}

		public int IndexOf(EkUDF Value)
		{
			return this.List.IndexOf(Value);
		}

		public void Insert(int Index, EkUDF Value)
		{
			this.List.Insert(Index, Value);
		}

		public void Remove(EkUDF Value)
		{
			this.List.Remove(Value);
			Value.FOwnerCollection = null;
		}
		internal EkUDFList FEkUDFList;

		public EkUDFCollection(EkUDFList FnList)
		{
			FEkUDFList = FnList;
		}

		/// <summary>
		/// Empty names are never checked, so several unnamed functions may exist together.
		/// </summary>
		public void CheckExceptionExistingName(string Value)
		{
			if (string.Compare(Value, "") > 0)
				if (EkUDFList.FindFunction(Value) > -1)
					throw new Exception("User defined function with name " + Value + " already exists");
		}

		public bool Contains(EkUDF Value)
		{
			return this.List.Contains(Value);
		}

		public EkUDF get_Udf(int Index)
		{
			return GetEkUDF(Index);
		}

		public void set_Udf(int Index, EkUDF Value)
		{
			SetEkUDF(Index, Value);
		}

		[Browsable(false)]
		public EkUDF this[int Index]
		{
			get
			{
				return GetEkUDF(Index);
			}
			set
			{
				SetEkUDF(Index, value);
			}
		}

		// Summary:
		//     Parent EkUDFList instance object.
		//
		// Return Value:
		//     Instance of EkUDFList object or null;

		[Browsable(false)]
		public EkUDFList EkUDFList
		{
			get
			{
				return FEkUDFList;
			}
		}
	}
}
