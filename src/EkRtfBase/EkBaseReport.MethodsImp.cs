/*
 * Public surface of the report component: the OnFinished handler accessors, opening a file with
 * its associated program, temp file helpers, loading a template from memory instead of InFile,
 * typed creation and removal of report variables, and an optional trace log. Variables are stored
 * as text with a data type tag. The template state set here (FPFile, FLent, FTmLoaded) is the same
 * state ReadFileBody and FreeTemplate use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;

namespace EkRtfBase
{
	partial class EkBaseReport
	{
			
		/// <summary>
		/// Both accessors lock on the instance through MethodImplOptions.Synchronized, as do the
		/// event's add and remove accessors.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public EventHandler get_OnFinished()
		{
			return FOnFinished;
		}

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void set_OnFinished(EventHandler Value)
		{
            this.SetOnFinished(Value);
		}	

		/// <summary>
		/// Opens the file with its associated program. Returns the process id on success, 0 when a
		/// program already running opens it, or the Win32 error code when the start fails.
		/// </summary>
		public virtual int ShellOpenFile(string FileName, 
                                  ProcessWindowStyle ShowCmd)
		{
            Process myProcess = new Process();
            myProcess.StartInfo.FileName = FileName;
             
            ProcessStartInfo info = myProcess.StartInfo;
            info.UseShellExecute = true;
            info.WindowStyle = ShowCmd;
            info.Verb = "open";
            int ShellResult;
            
            try
            {
                ShellResult = myProcess.Start() ? myProcess.Id : 0;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                ShellResult = ex.NativeErrorCode;
            }

			myProcess.Dispose();
			return ShellResult;
        }

		public virtual string CreateTmpFileName()
		{
            // Path.GetTempFileName creates an empty file and returns its path; CreateTmpStream
            // then reopens it.
            return Path.GetTempFileName();
		}

		public void DeleteFile(string FileName)
		{
			File.Delete(FileName);
		}

		public void FreeTemplate()
		{
			// Does nothing unless a template is loaded. Afterwards FPnt is 1 and FLent -1, so
			// FileEof reports true.
			if (!FTmLoaded) return;
			try
			{
                FreePFile();
			} catch {}
			FTmLoaded = false;
			FPnt = 1;
            FLent = -1;
		}

		public void SetTemplateBuffer(byte[] Buffer, 
                                      int Size)
		{
			// The caller's array is copied first, so the caller's later changes do not reach the
			// template. FLent is taken from Size, not from the array length. Clearing FInFile
			// keeps this buffer in use, since ReadFileBody returns early while FTmLoaded is true.
			Buffer = (byte[]) Buffer.Clone();
			if (FExecute) throw new Exception("Can't set template while executing the report");
			FPFile = Buffer;
			FLent = Size; 
			FTmLoaded = true;
			FInFile = "";
		}

		//работа с переменными шаблона
		public EkReportVariable VarByName(string VarName)
		{	
			return (EkReportVariable)VarList[VarName];
		}

		public void ClearVars()
		{
            VarList.Clear();
		}

		public void CreateVar(string Name, 
							  string Value)
		{
			// Names are trimmed before the duplicate check, so " x" and "x" count as the same
			// variable.
			string varname = Name.Trim();

			if (VarList.ContainsKey(varname))
				throw new Exception("Can't add report variable " + Name + " - variable already exists");
			
            VarList.Add(varname,new EkReportVariable(this,varname,Value,EkRtfCons.EkDataType.ekdtString));
		}

		public void CreateVar(string Name, 
							  double Value)
		{
            string varname = Name.Trim(); 
			if (VarList.ContainsKey(varname)) 
				throw new Exception("Can't add report variable " + Name + " - variable already exists");
				
			// Convert.ToString follows the current culture. The first occurrence of the report's
			// DecimalSeparator is then replaced by '.', so "3,5" becomes "3.5" when
			// DecimalSeparator is ",".
			String S = Convert.ToString(Value);
			if (String.Compare(DecimalSeparator, ".") != 0)
			{
				int spnt;
				spnt = EkRtfBase.Pos(DecimalSeparator, S);
				if (spnt > 0)
				{
					char[] sc = S.ToCharArray();
					sc[spnt-1] = '.';
					S = new string(sc);
				}
			}

			VarList.Add(varname,new EkReportVariable(this, varname, S,EkRtfCons.EkDataType.ekdtNumber));
		}

		public void CreateVar(string Name, 
							  DateTime Value, 
							  bool IgnoreTime)
		{
            string varname = Name.Trim();
			if (VarList.ContainsKey(varname))
				throw new Exception("Can't add report variable " + Name + " - variable already exists");

			if (IgnoreTime)VarList.Add(varname,new EkReportVariable(this, varname, EkRtfBase.DateToVarStr(Value),EkRtfCons.EkDataType.ekdtDateTime)); else
				VarList.Add(varname,new EkReportVariable(this, varname, EkRtfBase.DateTimeToVarStr(Value),EkRtfCons.EkDataType.ekdtDateTime));
		}

		public void CreateVar(string Name, 
							  bool Value)
		{
            string varname = Name.Trim();
			if (VarList.ContainsKey(varname))
                throw new Exception("Can't add report variable " + Name + " - variable already exists");

			// The variable keeps the TrueValue or FalseValue text in effect at creation; changing
			// those properties later does not change it.
			if (Value)
                VarList.Add(varname, new EkReportVariable(this, varname, 
                                                        FTrueValue, EkRtfCons.EkDataType.ekdtBoolean));
			else 
                VarList.Add(varname, new EkReportVariable(this, varname, 
                                                        FFalseValue, EkRtfCons.EkDataType.ekdtBoolean));
		}

		public void FreeVar(string Name)
		{
			EkReportVariable v = VarList[Name] as EkReportVariable;
			if (v == null)
				throw new Exception("Can't delete variable " + Name + " - variable doesn't exists");
			VarList.Remove(Name);
		}

        //-------------------------------------------------run-time extended file-------------------
        public void StartRTInfo(string FileName)
		{
			// Creates or overwrites the trace file; PrintRTI writes to it only while FRTInfo is
			// true.
			FRTIFile = new StreamWriter(FileName);
			FRTInfo = true;
		}

		public void StopRTInfo()
		{
			FRTInfo = false;
			if (FRTIFile != null)
			{
				FRTIFile.Close();
			}

			FRTIFile = null;
		}

		public void PrintRTI(string s)
		{
			if (!FRTInfo) return;
			FRTIFile.WriteLine(s);
		}



	}
}
