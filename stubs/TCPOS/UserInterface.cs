// Stand-in for the TCPOS host: user-interface pieces (keys, keypads, date prompt, form helpers, the POS button)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TCPOS.Translation;

namespace TCPOS.FrontEnd.UserInterface
{
	public enum KeyType { Total, TransactionVoid, MoneyOutput, PaymentType, StoreEntry, CashMovement, Return, CheckService, FunctionKey, LotteryCode, NoLotteryCode, Ereceipt }

	public class KeyData
	{
		public KeyData(KeyType functionCode) : this(functionCode, 0) { }

		public KeyData(KeyType functionCode, int parameter)
		{
			FunctionCode = functionCode;
			FunctionParameter = parameter;
		}

		public KeyType FunctionCode { get; }

		public int FunctionParameter { get; }

		public string KeyText { get; set; }
	}

	public class KeypadParameters
	{
		public KeypadParameters(string title, int maxLength)
		{
			Title = title;
			MaxLength = maxLength;
		}

		public string Title { get; }

		public int MaxLength { get; }
	}

	public class KeypadResult
	{
		public KeypadResult(string value) { StringValue = value; }

		public string StringValue { get; }
	}

	public class PromptDateParameters
	{
		public DateTime DateValue { get; set; }

		public string Title { get; set; }
	}

	// Modal date prompt: on OK the chosen date is written back into the parameters.
	public class DatePromptForm : Form
	{
		readonly DateTimePicker picker = new DateTimePicker { Format = DateTimePickerFormat.Short, Dock = DockStyle.Top };

		public DatePromptForm()
		{
			var ok = new Button { Text = Trl.T("OK"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			var cancel = new Button { Text = Trl.T("Cancel"), DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
			Controls.AddRange(new Control[] { picker, cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(260, 100);
		}

		public void RequestDate(PromptDateParameters parameters)
		{
			Text = parameters.Title;
			picker.Value = parameters.DateValue == DateTime.MinValue ? DateTime.Today : parameters.DateValue;
			if (ShowDialog() == DialogResult.OK)
				parameters.DateValue = picker.Value.Date;
		}
	}

	public static class UserInterfaceHelper
	{
		public static Rectangle ApplicationArea => Screen.PrimaryScreen.WorkingArea;

		public static IEnumerable<Form> VisibleForms => Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();

		public static void TranslateForm(Form form) => Translate(form);

		static void Translate(Control control)
		{
			control.Text = Trl.T(control.Text);
			foreach (Control child in control.Controls)
				Translate(child);
		}
	}
}

namespace TCPOS.FrontEnd.UserInterface.Interfaces
{
	// A form that takes scanned objects (BarcodeInfo, CardInfo) from the host.
	public interface IObjectResult
	{
		bool AcceptObject(object o);

		object ObjectResult { get; set; }
	}
}

namespace TCPOS.FrontEnd.UserInterface.Controls
{
	public enum ImgPosition { Center, TopCenter }

	// The POS touch button: a Button with the skin options the designer sets.
	public class PosButton2 : Button
	{
		ImgPosition imagePosition;
		bool invertedColors;

		public bool DisplaySkinCheckbox { get; set; }

		public bool DoubleClickToClick { get; set; }

		public bool DrawFocusRectangle { get; set; } = true;

		public bool DrawInvalid { get; set; }

		public bool DrawPushed { get; set; }

		public bool DrawShadow { get; set; }

		public int ShadowBorderDepth { get; set; }

		public Control ForcedParent { get; set; }

		public ImgPosition ImagePosition
		{
			get { return imagePosition; }
			set
			{
				imagePosition = value;
				ImageAlign = value == ImgPosition.TopCenter ? ContentAlignment.TopCenter : ContentAlignment.MiddleCenter;
				TextImageRelation = value == ImgPosition.TopCenter ? TextImageRelation.ImageAboveText : TextImageRelation.Overlay;
			}
		}

		public bool InvertedColors
		{
			get { return invertedColors; }
			set
			{
				if (value != invertedColors)
				{
					Color fore = ForeColor;
					ForeColor = BackColor;
					BackColor = fore;
				}
				invertedColors = value;
			}
		}

		protected override bool ShowFocusCues => DrawFocusRectangle && base.ShowFocusCues;
	}
}
