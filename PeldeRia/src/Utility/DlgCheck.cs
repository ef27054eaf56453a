/*
 * Reads integers from WinForms text boxes and reports bad input. The Get methods parse and
 * range-check a TextBox and throw a DlgException subclass that carries that box. The caller
 * catches it and passes it to ProcessDlgException, which shows a message box and returns focus to
 * the offending control. Int32.MinValue and Int32.MaxValue stand for a missing lower or upper
 * bound.
 */
using System;
using System.Windows.Forms;

namespace PeldeRia.Utility
{
	public class DlgCheck
	{
		/// <summary>check if a TextBox is an integer</summary>
		/// <param name="fAllowEmpty">allow the textBox to be empty</param>
		/// <returns>int (if the textBox is empty, 0 is returned)</returns>
		public static int GetInt(TextBox textBox, bool fAllowEmpty)
		{
			// Only an exactly empty string counts as empty; text made of spaces goes to
			// Int32.Parse, fails and is reported as an invalid number.
			if (textBox.Text == "")
			{
				if (fAllowEmpty)
					return 0;
				throw new InvalidNumberException(textBox);
			}

			try
			{
				return Int32.Parse(textBox.Text);
			}
			catch (Exception)
			{
				throw new InvalidNumberException(textBox);
			}
		}
		public static int GetIntMinMax(TextBox textBox, int nMin, int nMax)
		{
			int n = GetInt(textBox, false);
			if (n < nMin || n > nMax)
				throw new OutOfRangeException(textBox, nMin, nMax, true);
			return n;
		}
		/// <summary>
		/// An exclusive check rejects the bound itself: with nMin 5, an input of 5 passes when
		/// fInclusive is true and throws when it is false. Int32.MaxValue marks the upper side as
		/// open.
		/// </summary>
		public static int GetIntMin(TextBox textBox, int nMin, bool fInclusive)
		{
			int n = GetInt(textBox, false);
			if ((fInclusive && nMin > n) || (!fInclusive && nMin >= n))
				throw new OutOfRangeException(textBox, nMin, Int32.MaxValue, fInclusive);
			return n;
		}
		public static int GetIntMax(TextBox textBox, int nMax, bool fInclusive)
		{
			int n = GetInt(textBox, false);
			if ((fInclusive && n > nMax) || (!fInclusive && n >= nMax))
				throw new OutOfRangeException(textBox, Int32.MinValue, nMax, fInclusive);
			return n;
		}
		public static void ProcessDlgException(DlgException ex)
		{
			if (ex is InvalidNumberException)
			{
				MessageBox.Show("數值不正確", "錯誤訊息");
				SetFocus(ex);
			}
			else if (ex is OutOfRangeException)
			{
				int nMin = ((OutOfRangeException)ex).RangeMin, nMax = ((OutOfRangeException)ex).RangeMax;
				bool fInclusive = ((OutOfRangeException)ex).Inclusive;
				string sErrorText = "";
				// The message form is chosen by which bound holds its sentinel, so a caller range
				// whose bound equals Int32.MinValue or Int32.MaxValue is shown as one-sided.
				if (nMin!=Int32.MinValue && nMax!=Int32.MaxValue)
					sErrorText = string.Format("數值必須介於{0}與{1}之間", nMin, nMax);
				else if (nMin==Int32.MinValue && nMax!=Int32.MaxValue)
					if (fInclusive)
						sErrorText = string.Format("數值必須 <= {0}", nMax);
					else
						sErrorText = string.Format("數值必須 < {0}", nMax);
				else if (nMin!=Int32.MinValue && nMax==Int32.MaxValue)
					if (fInclusive)
						sErrorText = string.Format("數值必須 >= {0}", nMin);
					else
						sErrorText = string.Format("數值必須 > {0}", nMin);
				else
					System.Diagnostics.Debug.Assert(false, "both RangeMin and RangeMax are not specified");

				MessageBox.Show(sErrorText, "錯誤訊息");
				SetFocus(ex);
			}
			else
			{
				MessageBox.Show(ex.Message , "錯誤訊息");
				SetFocus(ex);
			}
		}

        private static void SetFocus(DlgException ex)
        {
            if (ex.objControl == null)
                return;
            // Selecting all the text lets the user type straight over the rejected value.
            if (ex.objControl is TextBox)
            {
                TextBox textBox = ex.objControl as TextBox;
                textBox.Focus();
                textBox.SelectAll();
            }
            else
                ex.objControl.Focus();
        }
	}
}
