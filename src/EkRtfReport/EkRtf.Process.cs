/*
 * Compiles report template keywords and field expressions into a command stream, and evaluates
 * functions at run time. fldnum classifies a field's text. The Process* methods turn each kind
 * into Cm* save calls, and ProcessUDFArgs walks function arguments depth first so that every
 * argument is saved before the execute item of its function. Block keywords (scan, scanentry,
 * scanfooter, endscan, if, elsif, else, endif) push and pop levels on Scs and are checked against
 * FEkRules for the innermost level, so they must arrive in template order. ExecUDF runs later: it
 * swaps variable-name arguments for VarList entries before calling a user handler or the built-in
 * InitFunctions and DoFunctions.
 */
#region Using directives

using System;
using System.Data;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Xml.Serialization;
using EkRtfCons;
using EkFunc;
using EkRtfBase;

#endregion

namespace EkRtfReport
{
	public partial class EkRtf : 
        EkRtfBase.EkBaseRTFReport
	{
		/// <summary>
		/// Evaluates function udfnumber on Args and changes the array in place. Numbers above -1
		/// are user functions: every string argument is looked up in VarList and replaced by that
		/// variable, then the OnCalculate handler, if one is set, receives the arguments and the
		/// current UDFResult, and its value is copied back. With no handler, UDFResult is left as
		/// passed. Negative numbers are built-ins, and each case decides which arguments are
		/// resolved.
		/// </summary>
		protected internal void ExecUDF(int udfnumber,Object[] Args,int ArgCount,ref Object UDFResult,ref string ishexpr)
		{
            int j;
			string vname;

		    // Last usable index. It is -1 for a null or empty array, so the loops below do
		    // nothing.
		    int maxArgNum = ((Args!=null)? Args.Length:0) - 1;

            if (udfnumber > -1)
            {   //user's function
                //find variables' value and set them into the Args[]
                for (j = 0; j <= maxArgNum; j++)
                {
                    // Any string argument is read as a report variable name. A name missing from
                    // VarList stops evaluation with an exception that quotes the source
                    // expression.
                    if ((Args[j] is string))
                    {
                        vname = (string)(Args[j]);
                        if (VarList.ContainsKey(vname))
                        {
                            Args[j] = VarList[vname];
                        }
                        else
                        {
                            throw new Exception("Illegal function use: " + ishexpr + " - report variable " + vname + " not found");
                        }
                    };
                }

                // ArgCount is handed on as given and is kept apart from Args.Length, which drives
                // the resolution loop.
                if (UDFList.Functions[udfnumber].get_OnCalculate() != null)
                {
                    EkUDFEventArgs e = new EkUDFEventArgs();
                    e.Args = Args;
                    e.ArgCount = ArgCount;
                    e.UDFResult = UDFResult;
                    UDFList.Functions[udfnumber].get_OnCalculate()(this, e);

                    UDFResult = e.UDFResult;
                }
            }
            else
            {   //standart functions
                switch (udfnumber)    //check report variables and find value
                {
                // Bracketed expression: its single argument must already be a report variable or a
                // variable name, and a name is resolved the same way as above.
                case -22: /* (expr) */
                    if (!(Args[0] is EkRtfBase.EkReportVariable) && !(Args[0] is string))
                    {
                        throw new Exception("Illegal brackets use in expression: " + ishexpr + " - result type udfrTEkReportVariable expected inside the brackets");
                    }
                    if ((Args[0] is string))
                    {
                        vname = (string)(Args[0]);
                        if (VarList.ContainsKey(vname))
                        {
                            Args[0] = VarList[vname];
                        }
                        else
                        {
                            throw new Exception("Illegal expression: " + ishexpr + " - report variable " + vname + " not found");
                        }
                    };
                    break;

                // These numbers skip resolution entirely, so string arguments reach InitFunctions
                // and DoFunctions as plain text.
                case -33:
                case -34:
                case -35:
                case -36:
                case -37:
                case -38:
                case -4:
                    break;

                // Only Args[0] is resolved here. Later arguments are passed on as they are, even
                // when they are strings.
                case -1:
                case -2:
                case -3:
                    // only the first argument is a report variable
                    if ((Args[0] is string))
                    {
                        vname = (string)(Args[0]);
                        if (VarList.ContainsKey(vname))
                        {
                            Args[0] = VarList[vname];
                        }
                        else
                        {
                            throw new Exception("Illegal function use: " + ishexpr + " - report variable " + vname + " not found");
                        }
                    };
                    break;

                // All other built-ins resolve every string argument, exactly like user functions.
                default:
                    for (j = 0; j <= maxArgNum; j++)
                    {
                        if ((Args[j] is string))
                        {
                            vname = (string)(Args[j]);
                            if (VarList.ContainsKey(vname))
                            {
                                Args[j] = VarList[vname];
                            }
                            else
                            {
                                throw new Exception("Illegal function use: " + ishexpr + " - report variable " + vname + " not found");
                            };
                        }
                    }
                    break;
                }

                // Runs after resolution, so both calls see variable objects rather than names.
                InitFunctions(udfnumber, Args, ArgCount, ref ishexpr);
                DoFunctions(udfnumber, Args, UDFResult, ref ishexpr);
            }
		}
        /// <summary>
        /// Classifies a field's text and returns its kind code. Keywords are matched by prefix on
        /// an upper-cased copy and return before any format is read, so fformat is left unchanged
        /// for them. Otherwise CheckFormat fills fformat and may rewrite tst, GetNextExprField
        /// classifies the rest, and tst is narrowed to the root text for simple kinds.
        /// ProcessUDFArgs and ProcessScanDefinition read the codes as: -1 or -2 field, 0 variable,
        /// 1 function, 2 to 5 constant, ItemExpression compound.
        /// </summary>
        protected internal int fldnum(ref string tst, ref EkRtfCons.EkFieldFormat fformat)
        {

			int result;

            // Only the copy is upper-cased; tst keeps its case for the caller.
            string ts=tst.ToUpper();
            			// auto scan begin
            if ((EkRtfBase.EkRtfBase.Copy(ts, 1, 5) == ("SCAN(")) && (EkRtfBase.EkRtfBase.Pos(")", ts) > 5)) { result = ItemScan; return result; };
            		// auto scan entry
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 9) == ("SCANENTRY")) { result = ItemScanEntry; return result; };
            	// scan footer
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 10) == ("SCANFOOTER")) { result = ItemScanFooter; return result; };
            // auto scan end
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 7) == ("ENDSCAN")) { result = ItemEndScan; return result; };

            // IF( needs a ')' beyond position 4. ELSIF( does not begin with ELSE, so the ELSE test
            // before it does not take it.
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 3) == ("IF(") && (EkRtfBase.EkRtfBase.Pos(")", ts) > 4)) { result = ItemIf; return result; };
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 5) == ("ENDIF")) { result = ItemEndIf; return result; };
            // Only the prefix is compared, so any text beginning with ELSE returns -25 here.
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 4) == ("ELSE")) { result = -25; return result; };
            if (EkRtfBase.EkRtfBase.Copy(ts, 1, 6) == ("ELSIF(") && (EkRtfBase.EkRtfBase.Pos(")", ts) > 7)) { result = -27; return result; };
            // check format is
            fformat = this.CheckFormat(ref tst);
            // find report variable
            tst = tst.Trim();
            string rootexpr = "";
            string allfields = "";
            // result is the kind of the first element. A non-empty allfields means more follows,
            // which turns the field into an expression unless the kind is -5.
            result = GetNextExprField(ref tst, ref rootexpr, ref allfields, eoDotAsColon);
            if ((allfields != null ? allfields.Length : 0)>0 && result != -5)
            {
                result = ItemExpression;
            }
            // For simple kinds tst becomes the root text, so the Process* builders get the bare
            // name or constant. -5 and expressions keep the trimmed text.
            if ((result != -5) && (result != ItemExpression))
            {
                tst = rootexpr;
            };
			return result;
    	}
        /// <summary>
        /// Builds the row item for a data field written alias.field, or alias:field when id is -9
        /// or -2. The alias is the text before the first separator, upper-cased, except that a
        /// one-character alias is kept as written. The field is everything after the separator.
        /// Example: DS.NAME gives p1 3, Dalias DS, Field NAME; a.x gives Dalias a. The item is
        /// simple and undefined, with NField -1.
        /// </summary>
        protected internal EkRowContent ProcessField(int id,ref string infldname,ref string infldoutstr,ref string intestf,ref EkRtfCons.EkFieldFormat infmtvar)
        {
            string OperSign = ((id == -9) || (id == -2)) ? ":" : ".";
            EkRowContent result;
            result.fmt = infmtvar;
    		// divide in two parts

            int p1 = EkRtfBase.EkRtfBase.Pos(OperSign, infldname);
            if (p1 == 2) { result.Dalias = infldname[0].ToString(); }
            else { result.Dalias = EkRtfBase.EkRtfBase.Copy(infldname, 1, p1 - 1).ToUpper(); };
            // The test text is wrapped in two backslash characters on each side.
            result.stestf = "\\\\" + intestf + "\\\\";
            // Starting at p1+1 and taking Length-p1 characters gives exactly the remainder: for
            // DS.NAME that is 4 characters from position 4.
            result.Field = EkRtfBase.EkRtfBase.Copy(infldname, p1 + 1, infldname.Length - p1);
    		result.NField=-1;
    		result.sout=infldoutstr;
            result.ftype = EkRtfBase.EkRcTypes.rcsimple;
            result.DefinedType = EkRtfBase.EkRcTypes.rcsimple;
    		result.Defined=false;
    		return result;
    	}
        /// <summary>
        /// Same shape as ProcessField, but for a report variable: no alias, and the whole name
        /// becomes Field.
        /// </summary>
        protected internal EkRowContent ProcessVar(ref string infldname,ref string infldoutstr,ref string intestf,ref EkRtfCons.EkFieldFormat infmtvar)
        {
            EkRowContent result;
            result.fmt = infmtvar;
            result.Dalias = "";
    		result.stestf="\\\\"+intestf+"\\\\";
            result.Field = infldname;
    		result.NField=-1;
    		result.sout=infldoutstr;
            result.ftype = EkRtfBase.EkRcTypes.rcsimple;
            result.DefinedType = EkRtfBase.EkRcTypes.rcsimple;
    		result.Defined=false;
    		return result;
    	}
        /// <summary>
        /// Same shape for a constant. For kind 3 the first and last characters are dropped; other
        /// kinds keep the text whole.
        /// </summary>
        protected internal EkRowContent ProcessConst(int n,ref string infldname,ref string infldoutstr,ref string intestf,ref EkRtfCons.EkFieldFormat infmtvar)
        {
            EkRowContent result;
            result.fmt = infmtvar;
            result.Dalias = "";
    		result.stestf="\\\\"+intestf+"\\\\";
            // Example: a 5-character text gives Copy from position 2 for 3 characters, its middle
            // three.
            if (n == 3) { result.Field = EkRtfBase.EkRtfBase.Copy(infldname, 2, infldname.Length - 2); } 
            else { result.Field = infldname; }
    		result.NField=-1;
    		result.sout=infldoutstr;
            result.ftype = EkRtfBase.EkRcTypes.rcsimple;
            result.DefinedType = EkRtfBase.EkRcTypes.rcsimple;
    		result.Defined=false;
    		return result;
    	}
        /// <summary>
        /// Heads an expression. Unlike the simple builders, it stores the function number in
        /// NField, marks the item rcdata and Defined, and keeps no test text. Field is whatever
        /// text the caller passes; ProcessUDF passes the source expression.
        /// </summary>
        protected internal EkRowContent ProcessUDFExprBegin(int udfnumber,ref string infldname,ref string infldoutstr,ref EkRtfCons.EkFieldFormat infmtvar)
        {
            EkRowContent result;
            result.fmt = infmtvar;
            result.Dalias = "";
    		result.stestf="";
    		// init variables
            result.Field = infldname;
    		result.NField=udfnumber;
    		result.sout=infldoutstr;
    		result.ftype=EkRtfBase.EkRcTypes.rcdata;
    		result.DefinedType=EkRtfBase.EkRcTypes.rcdata;
    		result.Defined=true;
    		return result;
    	}
        /// <summary>
        /// Saves the arguments of function udfnumber depth first. Each argument is classified with
        /// fldnum and saved as a field, variable or constant item, and nested functions and
        /// expressions recurse. Only then is the execute item for udfnumber saved, carrying its
        /// argument count and its place in the parent (iifnumber, MainArgNumber, MainUdfNumber).
        /// Example: for F(a,G(b)) the order is a, b, execute G (1 argument, argument 1 of F),
        /// execute F (2 arguments).
        /// </summary>
        protected internal void  ProcessUDFArgs(int udfnumber,System.Collections.ArrayList udfargs,int iifnumber,int MainArgNumber,int MainUdfNumber)
        {
            //MainUdf - function, IIF - sub-,function
            //MainArg - MainUDF argument, which requires the sub-function
            //IifNum  - IIF function number
            PrintRTI("In ProcessUDFArgs udfnumber=" + udfnumber.ToString());
            string txt = "";
            int newiif = 0;
            int subudfnum = 0;

            //extra handling for IIF
            if (udfnumber == -62)
            {
                // Only IIF (-62) draws a fresh number; children of any other function get 0 as
                // their iifnumber.
                newiif = GetNextIifNumber();
            }

            // One format value is shared by all arguments. fldnum overwrites it for every
            // non-keyword argument, so a format on any argument is rejected below.
            EkRtfCons.EkFieldFormat dummy_fmt = new EkRtfCons.EkFieldFormat(0, 0, 0, 0, 0);
            for (int i = 0; i <= udfargs.Count - 1; i++)
            {
                string s = (string)(udfargs[i]);
                int fnum = this.fldnum(ref s, ref dummy_fmt);
                if (dummy_fmt.FmtNumber > 0)
                {
                    throw new Exception("Illegal function use: expression " + s + " has format function " + FEkFormats.EkBaseFormatsArr[dummy_fmt.FmtNumber].Name + ", which is not allowed within another expression");                   
                }

                ArrayList tmpargs;
                switch (fnum)
                {
                // A compound argument is first rewritten into function form, then handled like a
                // direct function call.
                case ItemExpression: /* expression */
                    tmpargs = new ArrayList();
                    s = ConvertExpression(ref s, eoDotAsColon);
                    if (!this.ProcessUDFName(s, tmpargs, out subudfnum))
                        throw new Exception("Function not found: " + s);
                    // Children record this call's number and argument index i, so their execute
                    // items can be tied back to this parent.
                    this.ProcessUDFArgs(subudfnum, tmpargs, newiif, i, udfnumber);
                    break;

                case -1:
                case -2: /* field */
                    txt = "";
                    // txt serves as both the output text and the test text, so both are empty for
                    // argument items.
                    this.CmSaveField(fnum, this.ProcessField(fnum, ref s, ref txt, ref txt, ref dummy_fmt));
                    break;

                case 0:  /* var */
                    txt = "";
                    this.CmSaveField(0, this.ProcessVar(ref s, ref txt, ref txt, ref dummy_fmt));
                    break;

                case 1:  /* udf  correct UDF name */
                    tmpargs = new ArrayList();
                    if (!this.ProcessUDFName(s, tmpargs, out subudfnum))
                        throw new Exception("Function not found: " + s);
                    this.ProcessUDFArgs(subudfnum, tmpargs, newiif, i, udfnumber); 
                    break;

                case 3:
                case 4:
                case 5:
                case 2: // constant
                    txt = "";
                    this.CmSaveField(fnum, this.ProcessConst(fnum, ref s, ref txt, ref txt, ref dummy_fmt));
                    break;

                default:
                    // Keywords and unlisted kinds end here. An empty argument is named in the
                    // message rather than shown blank.
                    if (string.IsNullOrEmpty(s)) { s = "empty string"; }
                    throw new Exception("Cannot use " + s + " as argument for another expression");
                }
                  // extra functions in iif processing
                if (udfnumber == -62)
                {
                    // For IIF, a marker tagged with newiif is saved after the condition, true and
                    // false arguments (-66, -67, -68). Arguments past the third get no marker.
                    switch (i)
                    {
                    case 0: // after if: 1st argument
                        this.CmSaveExecuteUDFItem(-66, 1, newiif, i, -62);
                        break;
                    case 1: // after true - 2nd argument
                        this.CmSaveExecuteUDFItem(-67, 1, newiif, i, -62);
                        break;
                    case 2: // after false - 3rd argument
                        this.CmSaveExecuteUDFItem(-68, 1, newiif, i, -62);
                        break;
                    }
                }
            }
            //call for udf
            this.CmSaveExecuteUDFItem(udfnumber, udfargs.Count, iifnumber, MainArgNumber, MainUdfNumber);
            PrintRTI("In ProcessUDFArgs");
        }
        /// <summary>
        /// Handles elsif. It closes the open branch, then opens two levels: one tagged 5, like
        /// else, and inside it a conditional level tagged 7, with the condition compiled between
        /// the two if items. Each elsif therefore leaves one level more than it closed.
        /// ScElsIfCount counts these extra levels, and ProcessEndIfDefinition pops them before
        /// closing the if itself.
        /// </summary>
        protected internal void  ProcessElsIfDefinition(ref string fldname,ref string fldoutstr,ref string MPar,ref int MCMpos)
        {
			bool disablesave;
            bool isnoeof;
            bool ispage;
            string expr;
            bool resetnotfirst;
            bool writeonscanfooter;
    		System.Collections.ArrayList args=new System.Collections.ArrayList();
            System.Collections.ArrayList tmpargs = new System.Collections.ArrayList();
            int udfnumber;
            string s;
            string st1;

    		// Описание:=< If(логическое выражение) > или <Else>  или <Endif>
    		// < > - необязательный параметр

            disablesave = false;
            ispage = true;
            resetnotfirst = true;
            writeonscanfooter = true;
            s = fldname;
            SplitArgs(s,ref args);
            // Exactly one argument is allowed, and it must end with ')'.
            if (args.Count > 1)
            {
                throw new Exception("Illegal using of \"elsif\" command: " + fldname);
            }
            else
            {
                st1 = (args[0] as string);
                if (st1[st1.Length - 1] != ')')
                {
                    throw new Exception("Illegal using of \"elsif\" keyword: " + st1);
                };
            }
            // Needs an open level whose language rules allow column 7. The previous branch is
            // closed with an empty end item before anything new is saved.
            if (Scs.ScLevel > 0)
            {
                if (!this.FEkRules.EkBaseLangControl[Scs.CurrentTopScanInfo.EkLngId, 7])
                    throw new Exception("Error: \"elseif\" is not expected: " + fldname);
                MPar = "";
                s = "";
                this.CmSaveEndIfItem(ref s, ref MPar, Scs.CurrentScanNum);
                Scs.ExitScan();
            }
            else throw new Exception("Error: \"elseif\" must be after \"if\": " + fldname);

            // Remembers the command position where the new level starts.
            MCMpos = this.CmPos;
            EkRtfBase.EkReportDataItem isrep = null;
            expr = "";
            ispage = false;
            isnoeof = false;

            // This first if item carries writeonscanfooter (true) and opens the else-like level 5,
            // with no condition and empty expression text.
            this.CmSaveIfItem(ref fldoutstr, ref MPar, Scs.ScCount + 1, writeonscanfooter);

            Scs.EnterScan(MCMpos, Pnt, isrep, ispage, isnoeof, resetnotfirst, expr, 5);

            //get just udf;consts - no field names
            st1 = (args[0] as string).Trim();
            tmpargs.Clear();
            // The return value is not checked, so udfnumber may hold any value for an unknown name.
            this.ProcessUDFName(st1,tmpargs,out udfnumber);
            //process IfSemi 

            s = ""; // saved text until formats are supported in IF expression

            EkRtfCons.EkFieldFormat ExprFmt = new EkRtfCons.EkFieldFormat(0, 0, 0, 0, 0);

            // The condition is compiled as begin item, arguments through ProcessUDFArgs, end item,
            // all inside level 5.
            this.CmSaveExprBeginItem(this.ProcessUDFExprBegin(udfnumber, ref st1, ref s, ref ExprFmt),disablesave,writeonscanfooter, Scs.CurrentScanNum);
            this.ProcessUDFArgs(udfnumber, tmpargs, 0, 0, 0);
            this.CmSaveExprEndItem();

            MCMpos = this.CmPos;
            MPar = this.KillPar();
            isrep = null;
            // The second if item gets ispage, which is false by now, and its level keeps the
            // condition text st1.
            this.CmSaveIfItem(ref fldoutstr, ref MPar, Scs.ScCount + 1, ispage);

            Scs.EnterScan(MCMpos, Pnt, isrep, ispage, isnoeof, resetnotfirst, st1, 7);
            // Balance example: if, elsif, else, endif enter 1, 2 and 1 levels. Elsif, else and
            // endif then pop 1, 1 and 1 plus this count of 1, four in all.
            Scs.ScElsIfCount = Scs.ScElsIfCount + 1;

            // KwdPnt is recorded only the first time, while LastBoundaryPnt is still -1.
            if (LastBoundaryPnt == -1)
            { 
                LastBoundaryPnt = KwdPnt; 
            }
        }
        /// <summary>
        /// Handles else. It closes the current branch with an end item carrying fldoutstr and the
        /// text KillPar returns. It then opens a level tagged 5 with an empty if item and no
        /// condition. ScElsIfCount is left alone, so levels added by earlier elsif branches are
        /// still popped by endif.
        /// </summary>
        protected internal void  ProcessElseDefinition(ref string fldname,ref string fldoutstr,ref string MPar,ref int MCMpos)
        {
            // Описание:=< If(логическое выражение) > или <Else>  или <Endif> // < > - необязательный параметр
            bool isnoeof;
            bool ispage;
            string expr;
            bool resetnotfirst;
            bool writeonscanfooter;

    		System.Collections.ArrayList args=new System.Collections.ArrayList();
            string s;
            string emptyout = "";

            ispage = true;
            resetnotfirst = true;
            writeonscanfooter = true;
            s = fldname;
            SplitArgs(s,ref args);
            // Else takes nothing beyond its keyword.
            if (args.Count > 1)
                throw new Exception("Illegal using of \"Else\" command: " + fldname);

            if (Scs.ScLevel > 0)
            {
                // Column 5 of the rule row for the innermost level must allow else.
                if (!this.FEkRules.EkBaseLangControl[Scs.CurrentTopScanInfo.EkLngId, 5])
                    throw new Exception("Error: \"else\" is not expected: " + fldname);
                MPar = this.KillPar();
                this.CmSaveEndIfItem(ref fldoutstr, ref MPar, Scs.CurrentScanNum);
                Scs.ExitScan();
            }
            else
                throw new Exception("Error: \"else\" must be after \"if\": " + fldname);

            MCMpos = this.CmPos;
            EkRtfBase.EkReportDataItem isrep = null;
            expr = "";
            ispage = false;
            isnoeof = false;
            // MPar is cleared so the new if item carries no text; its output text emptyout is
            // empty too.
            MPar = "";
            this.CmSaveIfItem(ref emptyout, ref MPar, Scs.ScCount + 1, writeonscanfooter);
            Scs.EnterScan(MCMpos, Pnt, isrep, ispage, isnoeof, resetnotfirst, expr, 5);
        }
        /// <summary>
        /// Handles if. It accepts one argument ending in ')' and compiles it as begin item,
        /// arguments and end item. It then saves an if item with ispage false and enters a level
        /// tagged 4 that holds the condition text.
        /// </summary>
        protected internal void  ProcessIfDefinition(ref string fldname,ref string fldoutstr,ref string MPar,ref int MCMpos)
        {
            bool disablesave;
            bool isnoeof;
            bool ispage;
            string expr;
            bool resetnotfirst;
            bool writeonscanfooter;

    		System.Collections.ArrayList args=new System.Collections.ArrayList();
            System.Collections.ArrayList tmpargs = new System.Collections.ArrayList();
            string fstr = "";
            string s;
            int udfnumber;
            string st1;

    		// Описание:=< If(логическое выражение) > или <Else>  или <Endif>
    		// < > - необязательный параметр

            disablesave = false;
            ispage = true;
            resetnotfirst = true;

            writeonscanfooter = true;

            s = fldname;
            SplitArgs(s,ref args);

            // A second argument after the condition is rejected.
            if (args.Count > 1)
                throw new Exception("Illegal using of \"if\" command: " + fldname);

            ispage = false;
            isnoeof = false;
            st1 = (args[0] as string);

            // The condition must close with ')'; the function lookup runs only in the else branch.
            if (st1[st1.Length - 1] != ')')
            {
                throw new Exception("Illegal using of \"if\" keyword: " + st1);
            }
            else
            {    //get just udf;consts - no field names
                expr = (args[0] as string).Trim();
                tmpargs.Clear();
                this.ProcessUDFName(expr, tmpargs, out udfnumber);
            }
            //process IfSemi
            fstr = "";

            EkRtfCons.EkFieldFormat ExprFmt = new EkRtfCons.EkFieldFormat(0, 0, 0, 0, 0);

            // As in elsif, the condition is saved before the if item that opens its level.
            this.CmSaveExprBeginItem(ProcessUDFExprBegin(udfnumber, ref expr, ref fstr, ref ExprFmt), disablesave, writeonscanfooter, Scs.CurrentScanNum);
            this.ProcessUDFArgs(udfnumber, tmpargs, 0, 0, 0);
            this.CmSaveExprEndItem();

            MCMpos = this.CmPos;
            MPar = this.KillPar();
            EkRtfBase.EkReportDataItem isrep = null;
            // ProcessElseDefinition and the first if item of elsif pass writeonscanfooter here
            // instead of ispage.
            this.CmSaveIfItem(ref fldoutstr, ref MPar, Scs.ScCount + 1, ispage);

            // Unlike else, the new level keeps the trimmed condition text.
            Scs.EnterScan(MCMpos, Pnt, isrep, ispage, isnoeof, resetnotfirst, expr, 4);
            if (LastBoundaryPnt == -1)
                LastBoundaryPnt = KwdPnt;
        }
        /// <summary>
        /// Handles endif. It first pops each level added by elsif, saving an empty end item for
        /// each, then closes the if with fldoutstr and KillPar's text. Example: if, elsif, elsif,
        /// endif leaves ScElsIfCount at 2, so two empty end items precede the final one.
        /// </summary>
        protected internal void  ProcessEndIfDefinition(ref string fldname,ref string fldoutstr,ref string MPar,ref int MCMpos)
        {
            string v = "";

            // Описание:=< If(логическое выражение) > или <Else>  или <Endif>  // < > - необязательный параметр
            System.Collections.ArrayList args = new System.Collections.ArrayList();
            SplitArgs(fldname, ref args);
            if (args.Count > 1)
            {
                throw new Exception("Illegal using of \"endif\" command: " + fldname);
            }
            if (Scs.ScLevel > 0)
            {
                // Column 6 of the innermost level's rule row must allow endif.
                if (!this.FEkRules.EkBaseLangControl[Scs.CurrentTopScanInfo.EkLngId, 6])
                {
                    throw new Exception("Error: \"endif\" is not expected: " + fldname);
                }
                while (Scs.ScElsIfCount > 0)
                {
                    // The same empty string v serves as both output text and paragraph text for
                    // these inner closings.
                    this.CmSaveEndIfItem(ref v, ref v, Scs.CurrentScanNum);
                    Scs.ExitScan();
                    Scs.ScElsIfCount = Scs.ScElsIfCount - 1;
                }
                MPar = this.KillPar();
                this.CmSaveEndIfItem(ref fldoutstr, ref MPar, Scs.CurrentScanNum);
                Scs.ExitScan();
            }
            else
            {
                throw new Exception("Error: \"endif\" must be after \"if\": " + fldname);
            }
        }
        /// <summary>
        /// Compiles a function field. It looks up the name, checks the format against the function,
        /// then saves begin item, arguments and end item. The begin item stores the source
        /// expression inishexpr as its text and uses disablesave true with writeonscanfooter false,
        /// unlike the block conditions.
        /// </summary>
        protected internal void  ProcessUDF(ref string infldname,ref string inishexpr,ref string infldoutstr,ref EkRtfCons.EkFieldFormat infmtvar)
        {
            bool disablesave;
            bool writeonscanfooter;

			System.Collections.ArrayList args;
            int udfnumber;

            PrintRTI("In ProcessUDF infldname=[" + infldname + "] source expression=[" + inishexpr + "]");
            disablesave = true;
            writeonscanfooter = false;
            args=new System.Collections.ArrayList();
            // An unknown name is not an error. With eoClearMissedFields the field's output text is
            // saved raw, otherwise a bloc item is saved, and nothing more.
            if (!ProcessUDFName(infldname, args,out udfnumber))
            {
                if (eoClearMissedFields)
                { this.CmSaveRawItem(ref infldoutstr); }
                else
                { this.CmSaveBlocItem(); }
                PrintRTI("EXIT return ProcessUDF");
                return;
            }

            //check format and expression conformity
            if (!CheckUdfFormat(ref udfnumber,ref infmtvar))
            {
                throw new Exception("Format function " + FEkFormats.EkBaseFormatsArr[infmtvar.FmtNumber].Name + " doesn't conform to it's expression: " + infldname);
            }

            // CheckUdfFormat takes udfnumber by ref, so the number used from here on is the one it
            // leaves.
            this.CmSaveExprBeginItem(ProcessUDFExprBegin(udfnumber, ref inishexpr, ref infldoutstr, ref infmtvar), disablesave, writeonscanfooter, Scs.CurrentScanNum);
            this.ProcessUDFArgs(udfnumber, args, 0, 0, 0);
            this.CmSaveExprEndItem();
            PrintRTI("EXIT ProcessUDF");
        }
        /// <summary>
        /// Rewrites an expression into function form using eoDotAsColon and compiles it through
        /// ProcessUDF. The rewritten text is the name, and ex, as ConvertExpression leaves it, is
        /// the source.
        /// </summary>
        protected internal void  ProcessExpression(ref string ex,ref string infldoutstr,ref EkRtfCons.EkFieldFormat infmtvar)
        {
            string udfname = ConvertExpression(ref ex, eoDotAsColon);
            ProcessUDF(ref udfname, ref ex,ref infldoutstr, ref infmtvar);
        }
        /// <summary>
        /// Writes an RTF HYPERLINK field. s is split at the first '|'. With no bar, all of s is the
        /// URL. With a bar after position 1, the URL is before it and the caption after it: "a|b"
        /// gives d 2, URL a, caption b. A bar in first position sets neither part. An empty caption
        /// falls back to the URL.
        /// </summary>
        protected internal void WriteLink(string s,ref string soutrtf)
        {
    		string urlpart;
    		string captionpart;
    		int d;
            // Lang is written as a \lang code into both the field instruction and the result.
            string strlng = System.Convert.ToString(Lang);
    		urlpart="";
    		captionpart="";
    	    d=EkRtfBase.EkRtfBase.Pos("|",s);
            if (d==0)
            {
                urlpart=s;
            }
    		if(d>1)
            {
                urlpart=EkRtfBase.EkRtfBase.Copy(s,1,d-1);
                captionpart=EkRtfBase.EkRtfBase.Copy(s,d+1,s.Length-d);
            }
    		if (captionpart.Length==0) 
            { 
                captionpart=urlpart; 
            }
            // Both parts pass through txt2rtf before insertion, and soutrtf is appended after the
            // closing braces.
            wr("{\\field{\\*\\fldinst {\\lang" + strlng + " HYPERLINK \"" 
                + txt2rtf(urlpart) + "\" }}{\\fldrslt \\lang" + strlng + " " 
                + txt2rtf(captionpart) + "}}" + soutrtf);
    	}
        /// <summary>
        /// Handles scan, scanentry, scanfooter and endscan. The first switch opens a scan or marks
        /// its entry. Every remaining argument of the command is then compiled as a function call.
        /// The second switch writes the footer or closes the scan. Because a new scan level is
        /// entered before those calls, they are saved under that scan's number.
        /// </summary>
        protected internal void ProcessScanDefinition(int ItemId,ref string fldname,ref string fldoutstr,ref string MPar,ref int MCMpos)
        {
            // set default values
            bool disablesave;
            bool writeonscanfooter;
            disablesave = false;
            writeonscanfooter = true;
            string datasetname;
            bool makenewpage;
            bool noeof;
            bool datasetnamesent;
            bool whilesent;
            bool removenext;
            int whileudfnum, tmpudfnum;
            string whilestr = "";
            int i;
            string buf;
            string scanword;
            EkRtfCons.EkFieldFormat dummy_fmt = new EkRtfCons.EkFieldFormat(0, 0, 0, 0, 0);
            EkRtfCons.EkFieldFormat tmpfmt = new EkRtfCons.EkFieldFormat(0, 0, 0, 0, 0);
            EkRtfBase.EkReportDataItem startnewscanby;
            System.Collections.ArrayList args = new System.Collections.ArrayList();
            System.Collections.ArrayList tmpargs = new System.Collections.ArrayList();
            string s = fldname;
            SplitArgs(s, ref args);
            switch (ItemId)
            {
            case ItemScanEntry: /* scanentry */
                // Scanentry needs an open level with no entry and no footer yet, and rule column 1
                // must allow it.
                if (Scs.ScLevel > 0)
                {
                    if (Scs.CurrentTopScanInfo.IsEntry)
                        throw new Exception("Error: Scanentry already exists for scan block: " + fldname);
                    if (Scs.CurrentTopScanInfo.IsFooter)
                        throw new Exception("Error: Scanentry not allowed after scanfooter: " + fldname);
                    if (!this.FEkRules.EkBaseLangControl[Scs.CurrentTopScanInfo.EkLngId, 1])
                        throw new Exception("Error: Scanentry is not expected: " + fldname);
                    MPar = this.KillPar();
                    MCMpos = this.CmPos;
                    this.CmSaveScanEntryItem(ref fldoutstr, ref MPar, Scs.CurrentScanNum);
                    Scs.SetScanEntry(MCMpos, Pnt);
                }
                else
                {
                    throw new Exception("Error: Scanentry must be after scan: " + fldname);
                };
                break;

            case ItemScan: /* scan */
                //read parameters
                makenewpage = false;
                noeof = false;
                datasetnamesent = false;
                whilesent = false;
                whileudfnum = 0;
                // args[0] holds the scan( part. The dataset text lies between the first '(' and
                // the last character, upper-cased and trimmed.
                scanword = ((string)(args[0]));
                i = scanword.Length;
                if (scanword[i - 1] != ')')
                {
                    throw new Exception("Illegal using of \"scan\" keyword: " + scanword);
                }
                else
                {
                    buf = EkRtfBase.EkRtfBase.Copy(scanword, EkRtfBase.EkRtfBase.Pos("(", scanword) + 1, i - EkRtfBase.EkRtfBase.Pos("(", scanword) - 1);
                    datasetname = buf.ToUpper().Trim();
                    if (datasetname.Length > 0)
                    {
                        // A non-empty name must give a CtoN value from 0 to ReportData.Count-1. An
                        // empty name is accepted here, but then a while option is required further
                        // down.
                        if (CtoN(datasetname) < 0 || CtoN(datasetname) > ReportData.Count - 1)
                        {
                            throw new Exception("Scan Alias not found: " + buf);
                        };
                        datasetnamesent = true;
                    };
                }
                // Options are consumed from args[1..]. A matched option leaves i in place and sets
                // removenext, so the next pass removes that same entry; unmatched entries are kept
                // and stepped over. Example: ["scan(D)","page","f(x)"] ends as ["scan(D)","f(x)"]
                // with makenewpage set, and f(x) is left for the loop below.
                i = 1;
                removenext = false;
                while (i <= args.Count - 1)
                {
                    if (removenext)
                    { 
                        args.RemoveAt(i);
                        removenext = false; 
                    }
                    else
                    {
                        removenext = false;
                        buf = ((string)(args[i])).Trim().ToLower();
                        if ("page" == buf)
                        {
                            makenewpage = true;
                            removenext = true;
                        }
                        else if ("noeof" == buf)
                        {
                            noeof = true;
                            removenext = true;
                        }
                        else if (buf.Length > 7 && ("while(" == EkRtfBase.EkRtfBase.Copy(buf, 1, 6)) && ')' == buf[buf.Length - 1])
                        {
                            //while udf - so 'while func' is allowed
                            if (whilesent)
                                throw new Exception("More than one \"while\" function is not allowed in command " + s);
                            // A second while throws, while page and noeof may repeat. The while
                            // text keeps its case and is split into function and arguments.
                            whilesent = true;
                            removenext = true;
                            whilestr = ((string)(args[i])).Trim();
                            tmpargs.Clear();
                            this.ProcessUDFName(whilestr, tmpargs, out whileudfnum);
                        }
                        else
                            i++;
                    };
                }
                //ProcessWhile
                if (whilesent)
                {
                    // The while condition is compiled before the scan item is saved.
                    buf = "";
                    this.CmSaveExprBeginItem(ProcessUDFExprBegin(whileudfnum, ref whilestr, ref buf, ref dummy_fmt), disablesave, writeonscanfooter, Scs.CurrentScanNum);
                    this.ProcessUDFArgs(whileudfnum, tmpargs, 0, 0, 0);
                    this.CmSaveExprEndItem();
                };

                MCMpos = this.CmPos ;
                MPar = KillPar();

                startnewscanby = null;
                // startnewscanby stays null for a scan driven only by while.
                if (datasetnamesent) startnewscanby = ReportData[CtoN(datasetname)];
                if ((!datasetnamesent)&&(!whilesent))
                    throw new Exception("Either \"scan\" with DataSet or \"while\" function must be present in command "+s);

                // A while scan saves a ScanWhile item and passes true plus the while text to
                // EnterScan. A dataset scan saves a plain scan item and passes false and empty
                // text. Footer and endscan later recompile WhileString for while blocks.
                if (whilesent)
                {
                    this.CmSaveScanWhileItem(ref fldoutstr, ref MPar, Scs.ScCount + 1);
                    Scs.EnterScan(MCMpos, Pnt, startnewscanby, makenewpage, noeof, true, whilestr, 0);
                }
                else
                {
                    this.CmSaveScanItem(ref fldoutstr, ref MPar, Scs.ScCount + 1);
                    Scs.EnterScan(MCMpos, Pnt, startnewscanby, makenewpage, noeof, false, "", 0);
                }
                if (LastBoundaryPnt == -1)
                    LastBoundaryPnt = KwdPnt;
                break;
            }
            //extra checkings for all expressions
            for (i = 1; i <= args.Count - 1; i++)
            {
                // Each remaining argument must classify as a function (1), carry no format and
                // name a known function.
                tmpargs.Clear();
    		    s = (string)(args[i]);
                //process afterscan block - search for udfs
                if (1!=this.fldnum(ref s,ref dummy_fmt))
                    throw new Exception("Cannot process expression "+(string)(args[i])+" in scan command "+fldname);
                if (dummy_fmt.FmtNumber!=0)
                    throw new Exception("Format function "+(string)(args[i])+" not allowed in scan command "+fldname);

                if (!this.ProcessUDFName(s,tmpargs,out tmpudfnum))
                    throw new Exception("Function not found: "+(string)(args[i]));
                switch (tmpudfnum)
                {
                // Every argument of -4 must be a report variable. This matches ExecUDF, which
                // leaves -4 arguments unresolved.
                case -4:
                    for(int j=0;j<=tmpargs.Count-1;j++)
                    {
                        buf=(string)(tmpargs[j]);
                        int tmpnum=this.fldnum(ref buf,ref tmpfmt);
                        if (tmpfmt.FmtNumber!=0)
                            throw new Exception("Illegal function use: "+buf+" - format function not allowed in scan command in expression "+s);
                        if (tmpnum!=0)
                            throw new Exception("Illegal function use: "+buf+" - report variable expected as argument in expression "+s);
                    }
                    break;
                // For -1 to -3 the first argument must be a field, variable or function (-2 to 1),
                // the second a report variable, and an optional third must be NORESET.
                case -3:
                case -2:
                case -1:
                    buf = (string)(tmpargs[0]);
                    int tmpnum1 = this.fldnum(ref buf, ref tmpfmt);
                    if (tmpfmt.FmtNumber != 0)
                        throw new Exception("Illegal function use: " + buf + " - format function not allowed in scan command in expression " + s);
                    if ((tmpnum1 < -2) || (tmpnum1 > 1))
                        throw new Exception("Illegal function use: " + buf + " - datafield, variable or UDF expected as first argument in expression " + s);

                    buf = (string)(tmpargs[1]);
                    tmpnum1 = this.fldnum(ref buf, ref tmpfmt);
                    if (tmpfmt.FmtNumber != 0)
                        throw new Exception("Illegal function use: " + buf + " - format function not allowed in scan command in expression " + s);
                    if (tmpnum1 != 0)
                        throw new Exception("Illegal function use: " + buf + " - report variable expected as second argument in expression " + s);
                    if (tmpargs.Count>2)
                    {
                        buf = ((string)(tmpargs[2])).Trim().ToUpper();
                        if (buf!="NORESET")
                        throw new Exception("Illegal function use: " + buf + " - symbol \")\" or keyword \"NORESET\" expected as third argument in expression " + s);
                    }
                    break;
                }
                //begin and end markers
    		    buf = "";
    
                // save
                this.CmSaveExprBeginItem(ProcessUDFExprBegin(tmpudfnum, ref s, ref buf, ref dummy_fmt), disablesave, false, Scs.CurrentScanNum);
                // The begin item above uses writeonscanfooter false, unlike the while condition;
                // the arguments then follow depth first.
                this.ProcessUDFArgs(tmpudfnum, tmpargs, 0, 0, 0);
                this.CmSaveExprEndItem();
            }
            switch (ItemId)
            {
            // Scanfooter needs an open level with no footer yet, and rule column 2 must allow it.
            // It saves a skip item, recompiles the while condition for while scans, then the
            // footer item. SetScanFooter marks the footer, so endscan does not repeat the skip and
            // the condition.
            case ItemScanFooter:
                { //call for processing scanfooter
                    //Description:=< afterscan (выражения)>
                    if (Scs.ScLevel > 0)
                    {
                        if (Scs.CurrentTopScanInfo.IsFooter)
                            throw new Exception("Error: Scanfooter already exists for scan block: " + fldname);
                        if (!this.FEkRules.EkBaseLangControl[Scs.CurrentTopScanInfo.EkLngId, 2])
                            throw new Exception("Error: Scanfooter is not expected: " + fldname);
                        this.CmSaveScanSkipItem(Scs.CurrentScanNum);
                        if (Scs.CurrentTopScanInfo.IsWhile)
                        {
                            datasetname = Scs.CurrentTopScanInfo.WhileString;
                            tmpargs.Clear();
                            if (!this.ProcessUDFName(datasetname, tmpargs, out tmpudfnum))
                                throw new Exception("Function not found: " + datasetname);
                            buf = "";
                            this.CmSaveExprBeginItem(ProcessUDFExprBegin(tmpudfnum, ref datasetname, ref buf, ref dummy_fmt), disablesave, writeonscanfooter, Scs.CurrentScanNum);
                            this.ProcessUDFArgs(tmpudfnum, tmpargs, 0, 0, 0);
                            this.CmSaveExprEndItem();
                        }
                        MPar = KillPar();
                        MCMpos = this.CmPos;
                        this.CmSaveScanFooterItem(ref fldoutstr, ref MPar, Scs.CurrentScanNum);
                        Scs.SetScanFooter(MCMpos, Pnt);
                    }
                    else
                    {
                        throw new Exception("Error: Scanfooter must be after Scan: " + fldname);
                    };
                    break;
                }

            case ItemEndScan:
                { //call for processing endscan
                    //Description:<endscan>
                    if (Scs.ScLevel > 0)
                    {
                        // Rule column 3 must allow endscan. When no footer was seen, the skip item
                        // and while condition are saved here instead, so each scan gets them once.
                        if (!this.FEkRules.EkBaseLangControl[Scs.CurrentTopScanInfo.EkLngId, 3])
                            throw new Exception("Error: Endscan is not expected: " + fldname);
                        if (!Scs.CurrentTopScanInfo.IsFooter)
                            this.CmSaveScanSkipItem(Scs.CurrentScanNum);
                        if ((Scs.CurrentTopScanInfo.IsWhile)&&(!Scs.CurrentTopScanInfo.IsFooter))
                        {
                            datasetname = Scs.CurrentTopScanInfo.WhileString;
                            tmpargs.Clear();
                            if (!this.ProcessUDFName(datasetname, tmpargs, out tmpudfnum))
                                throw new Exception("Function not found: " + datasetname);
                            buf = "";
                            this.CmSaveExprBeginItem(ProcessUDFExprBegin(tmpudfnum, ref datasetname, ref buf, ref dummy_fmt), disablesave, writeonscanfooter, Scs.CurrentScanNum);
                            this.ProcessUDFArgs(tmpudfnum, tmpargs, 0, 0, 0);
                            this.CmSaveExprEndItem();
                        }
                        MPar = KillPar();
                        this.CmSaveEndScanItem(ref fldoutstr, ref MPar, Scs.CurrentScanNum);
                        // The level is popped only after the end item has been saved under its
                        // scan number.
                        Scs.ExitScan();
                    }
                    else
                    {
                        throw new Exception("Error: Endscan must be after scan: " + fldname);
                    }
                    break;
                }
            }


        }
    }
}
