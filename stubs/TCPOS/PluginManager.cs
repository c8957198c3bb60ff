// Stand-in for the TCPOS host: plug-in registration and the 22 business-logic events (Raise* methods fire them)
using System;
using System.Collections.Generic;
using System.Linq;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic.Plugins;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface;

namespace TCPOS.FrontEnd.BusinessLogic.Plugins
{
	public interface IPlugin
	{
		void Register(BLogic BL, PluginManager PM);
	}

	public interface IDeactivablePlugin
	{
		string DeactivablePluginName { get; }
	}
}

namespace TCPOS.FrontEnd.BusinessLogic
{
	public delegate void NotificationEvent();
	public delegate void AfterCancelTransactionEvent();
	public delegate void BeforeOperatorLoginEvent(DbOperator op, ref bool loginValid);
	public delegate void KeyPressEvent(KeyData key, ref bool processed);
	public delegate void BarcodeReadEvent(BarcodeInfo info, ref bool processed);
	public delegate void AfterAddArticleEvent(TransArticle transArt, BarcodeInfo info, ref bool removeArticle);
	public delegate void SimpleItemNotificationEvent(TransItem item);
	public delegate void BeforeAddPaymentEvent(DbPayment payment, ref bool discardPayment);
	public delegate void TransactionOperationEvent(Transaction transaction, ref bool interruptOperation);
	public delegate void BeforeCloseTransactionEvent(Transaction transaction, ref bool abort);
	public delegate void SerializeTransItemEvent(XmlStringWriter writer, TransItem item);
	public delegate void SimpleTransactionNotificationEvent(Transaction transaction);
	public delegate void BeforeReprintTransaction(Transaction transaction, BLogic.ReprintTransDocType docType, ref bool abort);
	public delegate void BeforeDeleteModifyTransactionEvent(Transaction transaction, TransactionResumeData.DeleteTypes deleteType, bool interactive, ref bool abortOperation);
	public delegate void AfterDeleteModifyTransactionEvent(Transaction transaction, TransactionResumeData.DeleteTypes deleteType, bool interactive);
	public delegate void BeforeShiftEvent(DbShift shift, bool isForced, bool skipMessages, ref bool abort);
	public delegate void AfterShiftEvent(DbShift shift, bool externalRequest);
	public delegate void AddLogoFormButtonEvent(ref KeyData[] buttons);

	public class PluginManager
	{
		readonly List<IPlugin> plugins = new List<IPlugin>();

		// Names (IDeactivablePlugin.DeactivablePluginName) of the plug-ins switched off in the configuration.
		public ISet<string> DisabledPlugins { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Every plug-in offered to Register, enabled or not.
		public IReadOnlyList<IPlugin> Plugins => plugins;

		// Registers the plug-in once: it subscribes to the events unless it is disabled.
		public bool Register(IPlugin plugin, BLogic bl)
		{
			if (plugins.Contains(plugin))
				return false;
			plugins.Add(plugin);
			if (IsPluginDisabled(plugin))
				return false;
			plugin.Register(bl, this);
			return true;
		}

		// True when the object is a disabled plug-in, or belongs to the assembly of one (e.g. its device driver).
		public bool IsPluginDisabled(object o) =>
			plugins.Append(o as IPlugin).OfType<IDeactivablePlugin>()
				.Where(p => p == o || p.GetType().Assembly == o.GetType().Assembly)
				.Any(p => DisabledPlugins.Contains(p.DeactivablePluginName));

		public event NotificationEvent OnDataAvailable;
		public event BeforeOperatorLoginEvent OnBeforeOperatorLogin;
		public event NotificationEvent OnAfterInitTransaction;
		public event AfterCancelTransactionEvent OnAfterCancelTransaction;
		public event KeyPressEvent OnBeforeKeyPress;
		public event BarcodeReadEvent OnBarcodeRead;
		public event AfterAddArticleEvent OnAfterAddArticle;
		public event SimpleItemNotificationEvent OnAfterAddItem;
		public event SimpleItemNotificationEvent OnAfterDeleteItem;
		public event BeforeAddPaymentEvent OnBeforeAddPayment;
		public event TransactionOperationEvent OnBeforeCheckVoucherDifference;
		public event BeforeCloseTransactionEvent OnBeforeCloseTransaction;
		public event SerializeTransItemEvent OnSerializeToPrinterTransItemInElement;
		public event SerializeTransItemEvent OnSerializeToDbTransItemInElement;
		public event SerializeTransItemEvent OnSerializeToDbTransItemOutOfElement;
		public event SimpleTransactionNotificationEvent OnAfterCloseTransaction;
		public event BeforeReprintTransaction OnBeforeReprintTransaction;
		public event BeforeDeleteModifyTransactionEvent OnBeforeDeleteModifyTransaction;
		public event AfterDeleteModifyTransactionEvent OnAfterDeleteModifyTransaction;
		public event BeforeShiftEvent OnBeforeShiftClose;
		public event AfterShiftEvent OnAfterShiftClosing;
		public event AddLogoFormButtonEvent OnAddLogoFormButton;

		public void RaiseDataAvailable() => OnDataAvailable?.Invoke();

		public void RaiseBeforeOperatorLogin(DbOperator op, ref bool loginValid) => OnBeforeOperatorLogin?.Invoke(op, ref loginValid);

		public void RaiseAfterInitTransaction() => OnAfterInitTransaction?.Invoke();

		public void RaiseAfterCancelTransaction() => OnAfterCancelTransaction?.Invoke();

		public void RaiseBeforeKeyPress(KeyData key, ref bool processed) => OnBeforeKeyPress?.Invoke(key, ref processed);

		public void RaiseBarcodeRead(BarcodeInfo info, ref bool processed) => OnBarcodeRead?.Invoke(info, ref processed);

		public void RaiseAfterAddArticle(TransArticle article, BarcodeInfo info, ref bool removeArticle) => OnAfterAddArticle?.Invoke(article, info, ref removeArticle);

		public void RaiseAfterAddItem(TransItem item) => OnAfterAddItem?.Invoke(item);

		public void RaiseAfterDeleteItem(TransItem item) => OnAfterDeleteItem?.Invoke(item);

		public void RaiseBeforeAddPayment(DbPayment payment, ref bool discardPayment) => OnBeforeAddPayment?.Invoke(payment, ref discardPayment);

		public void RaiseBeforeCheckVoucherDifference(Transaction t, ref bool interruptOperation) => OnBeforeCheckVoucherDifference?.Invoke(t, ref interruptOperation);

		public void RaiseBeforeCloseTransaction(Transaction t, ref bool abort) => OnBeforeCloseTransaction?.Invoke(t, ref abort);

		public void RaiseSerializeToPrinterTransItemInElement(XmlStringWriter writer, TransItem item) => OnSerializeToPrinterTransItemInElement?.Invoke(writer, item);

		public void RaiseSerializeToDbTransItemInElement(XmlStringWriter writer, TransItem item) => OnSerializeToDbTransItemInElement?.Invoke(writer, item);

		public void RaiseSerializeToDbTransItemOutOfElement(XmlStringWriter writer, TransItem item) => OnSerializeToDbTransItemOutOfElement?.Invoke(writer, item);

		public void RaiseAfterCloseTransaction(Transaction t) => OnAfterCloseTransaction?.Invoke(t);

		public void RaiseBeforeReprintTransaction(Transaction t, BLogic.ReprintTransDocType docType, ref bool abort) => OnBeforeReprintTransaction?.Invoke(t, docType, ref abort);

		public void RaiseBeforeDeleteModifyTransaction(Transaction t, TransactionResumeData.DeleteTypes deleteType, bool interactive, ref bool abortOperation) =>
			OnBeforeDeleteModifyTransaction?.Invoke(t, deleteType, interactive, ref abortOperation);

		public void RaiseAfterDeleteModifyTransaction(Transaction t, TransactionResumeData.DeleteTypes deleteType, bool interactive) =>
			OnAfterDeleteModifyTransaction?.Invoke(t, deleteType, interactive);

		public void RaiseBeforeShiftClose(DbShift shift, bool isForced, bool skipMessages, ref bool abort) => OnBeforeShiftClose?.Invoke(shift, isForced, skipMessages, ref abort);

		public void RaiseAfterShiftClosing(DbShift shift, bool externalRequest) => OnAfterShiftClosing?.Invoke(shift, externalRequest);

		public void RaiseAddLogoFormButton(ref KeyData[] buttons) => OnAddLogoFormButton?.Invoke(ref buttons);
	}
}
