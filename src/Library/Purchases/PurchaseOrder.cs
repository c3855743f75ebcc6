/*
 * Posts goods receipts and supplier invoices against existing purchase order lines by matching
 * caller-supplied items to the order lines the accounting library loads. ReceiveOrderItems builds
 * a receipt adjustment for a supplier, and optionally a warehouse. It trims the adjustment to the
 * requested order numbers, matches each requested item to one line, sets the received quantities,
 * posts, and returns the GRN number. InvoiceOrderItems follows the same pattern with an
 * invoice/credit matching coordinator: it selects order lines and their GRN lines, posts, then
 * renames the resulting invoice. Both public methods lock lines only around adjusting and posting,
 * unlock in a finally block, and report any failure by logging and returning false instead of
 * throwing.
 */
using PriraTor.Connectors.Sdk.Core;
using Sage.Accounting.Common;
using Sage.Accounting.OrderProcessing;
using Sage.Accounting.POP;
using Sage.Accounting.PurchaseLedger;
using Sage.Accounting.Stock;
using Sage.Common.Collections.Generic;
using Sage.Common.Data;
using Sage.ObjectStore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sage200.Library.Purchases
{
	[System.Reflection.Obfuscation(Exclude = true)]
	class PurchaseOrder
	{
		/// <summary>
		/// Supplies the context used for every debug, exception and user error log written in this
		/// class.
		/// </summary>
		private readonly Session _session;
		/// <summary>
		/// Used only to look up the processing warehouse by name in ReceiveOrderItems.
		/// </summary>
		private readonly PurchaseLedger _purchaseLedger;

		public PurchaseOrder(Session session, PurchaseLedger purchase_ledger)
		{
			_session = session;
			_purchaseLedger = purchase_ledger;
		}

		/// <summary>
		/// Returns true with the posted GRN number on success. Any exception is logged, shown to
		/// the user as an error message and turned into a false result.
		/// </summary>
		public bool ReceiveOrderItems(ReceiptAdjustment parameters, out string goods_received_number)
		{
			var result = false;

			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Started ReceiveOrderItems");

			// The out parameter must be assigned before any return, so it starts empty and stays
			// empty when a failure happens before posting.
			goods_received_number = string.Empty;

			try
			{
				//
				// Get Supplier
				//
				_session.Context.LogDebugMessage(LogLevel.DEBUG, "Getting supplier by code: {0}", parameters.SupplierCode);

				var supplier = SupplierFactory.Factory.Fetch(parameters.SupplierCode);

				//
				// Get Warehouse
				//
				Warehouse warehouse = null;

				// The warehouse is optional; with no name given, ProcessingWarehouseDbKey is not
				// set and the adjustment keeps its own value.
				if (!string.IsNullOrEmpty(parameters.WarehouseName))
				{
					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Getting warehouse by name: {0}", parameters.WarehouseName);

					warehouse = _purchaseLedger.GetWarehouse(parameters.WarehouseName);
				}

				//
				// Create 'Receive Order Items' Adjustment record
				//
				using (var adjustment = new POPReceiptReturnAdjustment())
				{
					//
					// Update Adjustment record
					//
					SetProperty(adjustment, "DoGoodsReceived", true);
					SetProperty(adjustment, "ShowDirectDeliveryLines", false);
					// SetProperty skips null values, so a null narrative or supplier GRN leaves
					// the adjustment's existing value in place.
					SetProperty(adjustment, "AdjustmentDate", parameters.Date);
					SetProperty(adjustment, "AdjustmentNarrative", parameters.Narrative);
					SetProperty(adjustment, "Supplier", supplier);
					SetProperty(adjustment, "SupplierGRNNo", parameters.SupplierGRN);

					if (warehouse != null)
					{
						SetProperty(adjustment, "ProcessingWarehouseDbKey", warehouse.PrimaryKey.GetDbKey());
					}

					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Populating all receipt returns (minimal)");

					// Loads the receipt lines for the settings above into ReceiptReturnItems; they
					// must be present before they can be trimmed and matched below.
					adjustment.PopulateReceiptReturns(POPReceiptReturnAdjustmentPopulationLevelEnum.Minimal);

					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Line Count = {0}", adjustment.ReceiptReturnItems.Count);

					// Distinct is a deferred query over parameters.Items, so it is re-evaluated
					// each time RestrictOrderItems enumerates it. It drops only exact duplicates,
					// even though the later matching ignores case.
					var order_numbers = parameters.Items.Select(item => item.OrderNo).Distinct();

					// Trimming first keeps lines from other orders out of the candidate list used
					// by AdjustOrderItems.
					RestrictOrderItems(adjustment, order_numbers);

					//
					// Lock items whilst adjusting
					//
					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Locking receipt items");

					// The lock is released in the finally block below even when matching or
					// posting throws.
					adjustment.LockingCoordinator.Lock();

					try
					{
						AdjustOrderItems(adjustment, parameters.Items);

						//
						// Post receipt
						//
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Posting receipt adjustment");

						// By this point AdjustOrderItems has replaced the item list with the
						// matched lines only, so only those lines are posted.
						adjustment.Post();

						_session.Context.LogDebugMessage(LogLevel.DEBUG, "GRN = {0}", adjustment.AdjustmentGRNNo);

						goods_received_number = adjustment.AdjustmentGRNNo;

						result = true;
					}
					finally
					{
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Unlocking receipt items");

						adjustment.LockingCoordinator.Unlock();
					}
				}
			}
			catch (Exception exception)
			{
				// The exception is not rethrown; callers see only the false result and the logged
				// messages.
				_session.Context.LogException(LogLevel.ERROR, exception);

				_session.Context.LogUserErrorMessage(exception.Message);

				result = false;
			}

			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Finished ReceiveOrderItems");

			return result;
		}

		private void RestrictOrderItems(POPReceiptReturnAdjustment receipt_adjustment, IEnumerable<string> order_numbers)
		{
			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Removing items that don't belong to order numbers: " + string.Join(", ", order_numbers));

			//
			// Remove items that don't belong to the order number(s)
			//
			for (var index = receipt_adjustment.ReceiptReturnItems.Count - 1; index >= 0; index--)
			{
				// The loop runs from the last index down so that RemoveAt shifts only entries
				// already checked. For example, with 4 lines, removing index 2 moves the line at
				// index 3 down into a slot that has already been visited.
				var receipt_item = receipt_adjustment.ReceiptReturnItems[index];

				// Order numbers are compared case-insensitively under the current culture, so a
				// line whose order number differs from a requested one only in case is kept.
				if (!order_numbers.Any(item => string.Equals(item, receipt_item.OrderReturnNo, StringComparison.CurrentCultureIgnoreCase)))
				{
					receipt_adjustment.ReceiptReturnItems.RemoveAt(index);
				}
			}
			
			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Outstanding order items for supplier and warehouse (Count={0})", receipt_adjustment.ReceiptReturnItems.Count);

			for (var index = 0; index < receipt_adjustment.ReceiptReturnItems.Count; index++)
			{
				var receipt_item = receipt_adjustment.ReceiptReturnItems[index];

				// Writes one debug line per retained receipt line, which shows the candidates
				// before matching.
				_session.Context.LogDebugMessage(LogLevel.DEBUG, string.Format("POPReceiptReturnItem #{0}: {1}", index, GetPOPReceiptReturnItemDetailsAsFormattedString(receipt_item)));
			}
		}

		private void AdjustOrderItems(POPReceiptReturnAdjustment receipt_adjustment, List<ReceiptAdjustmentItem> items_to_match)
		{
            // A null list and an empty list both raise ArgumentNullException, so a receipt with no
            // items fails here and ReceiveOrderItems returns false.
            if (items_to_match == null || items_to_match.Count == 0)
            { throw new ArgumentNullException("items_to_match"); }

			//
			// Match order items by
			//	(1) ItemCode; or if null then
			//	(2) SupplierPartRef; or if null then
			//	(3) Description
			//
			//	(a) attempt exact matching by StockUnitOutstandingQuantity first pass
			//	(b) attempt normal matching first pass
			//
			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Matching order items");

			// A working copy of the candidate lines; each matched line is removed from it, so no
			// receipt line is given to two requested items.
			var available_receipt_items = receipt_adjustment.ReceiptReturnItems.OfType<POPReceiptReturnItem>().ToList();

			// The exact pass runs before the partial pass so that quantities steer the choice. Say
			// one order has lines A outstanding 5 then A outstanding 3, and the requests are A 3
			// then A 5. The exact pass pairs 3 with 3 and 5 with 5, whereas the partial pass alone
			// would give the first request the line with 5 outstanding.
			var item_mappings = new Dictionary<ReceiptAdjustmentItem, POPReceiptReturnItem>(items_to_match.Count);

			//
			// Attempt exact match on stock code and qty
			//
			ExhaustMatchingReceiptReturnItems("exact match", true);

			//
			// Attempt match where stock code or supplier part ref
			//
			ExhaustMatchingReceiptReturnItems("partial match", false);

			//
			// Make sure that we've found a matching item for every order item
			//
			foreach (var item_to_match in items_to_match)
			{
				// TryGetValue leaves receipt_item null for a request neither pass matched, which
				// leads to the exception naming that item.
				item_mappings.TryGetValue(item_to_match, out var receipt_item);

				if (receipt_item == null)
				{
					throw new Exception("Could not find a matching order item (Description='" + item_to_match.Description + "'; ItemCode=" + item_to_match.StockCode + "; SupplierRef=" + item_to_match.SupplierPartReference + "; OrderNo=" + item_to_match.OrderNo + ")");
				}

				// A matched part delivery or part return line aborts the whole receipt; any other
				// line type gets the requested quantity.
				switch (receipt_item.LineType)
				{
					case LineTypeEnum.LineTypePartDelivery:
					case LineTypeEnum.LineTypePartReturn:
						throw new Exception(string.Format("Line type '{0}' is not supported", receipt_item.LineType));

					default:

						//
						// Update receipt item's received quantity
						//
						SetProperty(receipt_item, "StockUnitQuantity", item_to_match.ReceiveQuantity);

						continue;
				}
			}
			
			_session.Context.LogDebugMessage(LogLevel.DEBUG, string.Format("Assigning matched order items (Count={0})", item_mappings.Count));

			// Clearing and re-adding only the mapped lines leaves the adjustment holding exactly
			// the matched lines with their new quantities; the unrequested outstanding lines are
			// dropped before posting.
			receipt_adjustment.ReceiptReturnItems.Empty();

			receipt_adjustment.ReceiptReturnItems.AddRange(item_mappings.Values.ToArray());

			// Captures items_to_match, item_mappings and available_receipt_items. Each call walks
			// the requests in order and gives each unmatched request the first remaining candidate
			// that MatchReceiptReturnItem accepts, so earlier requests claim lines first.
			void ExhaustMatchingReceiptReturnItems(string search_name, bool exact_match)
			{
				foreach (var item_to_match in items_to_match)
				{
					//
					// Have we matched this receipt item yet?
					//
					if (!item_mappings.ContainsKey(item_to_match))
					{
						_session.Context.LogDebugMessage(LogLevel.DEBUG, string.Format("Looking for order item ({0}): Description='{1}'; StockCode={2}; ReceiveQuantity={3}; SupplierRef={4}; OrderNo={5}", search_name, item_to_match.Description, item_to_match.StockCode, item_to_match.ReceiveQuantity, item_to_match.SupplierPartReference, item_to_match.OrderNo));

						//
						// Search for order item that hasn't already been matched to another receipt item
						//
						var receipt_item = available_receipt_items.FirstOrDefault(available_item => MatchReceiptReturnItem(item_to_match, available_item, exact_match));

						//
						// Found it!
						//
						if (receipt_item != null)
						{
							_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPReceiptReturnItem Info: " + GetPOPReceiptReturnItemDetailsAsFormattedString(receipt_item));

							//
							// Update mapping
							//
							item_mappings.Add(item_to_match, receipt_item);

							//
							// Remove from available list
							//
							available_receipt_items.Remove(receipt_item);
						}
					}
				}
			}
		}

		/// <summary>
		/// The checks run in order: stock code, then supplier part reference, then description. A
		/// failed earlier check falls through to the next one, and the order number must match
		/// before any of them is tried. The validation throws for every candidate it reaches, but
		/// with no candidates left it never runs.
		/// </summary>
		private bool MatchReceiptReturnItem(ReceiptAdjustmentItem item_to_match, POPReceiptReturnItem receipt_item, bool exact_match)
		{
			//
			// Validate received details
			//
			if (string.IsNullOrEmpty(item_to_match.OrderNo))
			{
				throw new ArgumentException("Unable to match order item - a valid Order No is required", "item_to_match");
			}
			else if (string.IsNullOrEmpty(item_to_match.StockCode) && string.IsNullOrEmpty(item_to_match.SupplierPartReference) && string.IsNullOrEmpty(item_to_match.Description))
			{
				throw new ArgumentException("Unable to match order item - a Stock Code, Supplier Part Reference, or Description is required", "item_to_match");
			}

			//
			// Records in order no?
			//
			if (string.Equals(item_to_match.OrderNo, receipt_item.OrderReturnNo, StringComparison.CurrentCultureIgnoreCase))
			{
				//
				// Items in same stock code?
				//
				if (!string.IsNullOrEmpty(item_to_match.StockCode))
				{
					// A line without a stock item yields a null code, which never equals the
					// non-empty requested code.
					var stock_code = receipt_item.StockItem?.Code;

					if (string.Equals(item_to_match.StockCode, stock_code, StringComparison.CurrentCultureIgnoreCase))
					{
						//
						// Exact matching
						//
						if (exact_match)
						{
							//
							// Records same quantity?
							//
							if (item_to_match.ReceiveQuantity == receipt_item.StockUnitOutstandingQuantity)
							{
								_session.Context.LogDebugMessage(LogLevel.DEBUG, string.Format("POPReceiptReturnItem matched by stock item code '{0}' and outstanding quantity '{1}'", receipt_item.StockItem.Code, receipt_item.StockUnitOutstandingQuantity));

								return true;
							}
						}
						//
						// Fuzzy/Normal matching
						//
						else
						{
							_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPReceiptReturnItem matched by stock item code '" + receipt_item.StockItem.Code + "'");

							return true;
						}
					}
				}

				//
				// Items are for same supplier part ref?
				//
				if (!string.IsNullOrEmpty(item_to_match.SupplierPartReference) && string.Equals(item_to_match.SupplierPartReference, receipt_item.SupplierPartRef, StringComparison.CurrentCultureIgnoreCase))
				{
					//
					// Exact matching
					//
					if (exact_match)
					{
						//
						// Records same quantity?
						//
						if (item_to_match.ReceiveQuantity == receipt_item.StockUnitOutstandingQuantity)
						{
							_session.Context.LogDebugMessage(LogLevel.DEBUG, string.Format("POPReceiptReturnItem matched by supplier part reference '{0}' and outstanding quantity '{1}'", receipt_item.SupplierPartRef, receipt_item.StockUnitOutstandingQuantity));

							return true;
						}
					}
					//
					// Fuzzy/Normal matching
					//
					else
					{
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPReceiptReturnItem matched by supplier part reference '" + receipt_item.SupplierPartRef + "'");

						return true;
					}
				}

				//
				// Items are for similar description (exact matching not available as quantities don't match, fuzzy matching only)
				//
				if (!string.IsNullOrEmpty(item_to_match.Description) && string.Equals(item_to_match.Description, receipt_item.ItemDescription, StringComparison.CurrentCultureIgnoreCase))
				{
					// The description check ignores exact_match, so it can succeed during the
					// exact pass whatever the quantities are.
					_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPReceiptReturnItem matched by description '" + receipt_item.ItemDescription + "'");

					return true;
				}
			}
			
			// Reached when the order number differs or none of the given identifiers matches this
			// line.
			return false;
		}

		/// <summary>
		/// Returns true with the instrument number of the posted invoice, which is set to
		/// parameters.Reference. Failures are logged, shown to the user and returned as false.
		/// </summary>
		public bool InvoiceOrderItems(InvoiceOrder parameters, out string invoice_no)
		{
			var result = false;

			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Started InvoiceOrderItems");

			invoice_no = string.Empty;

			try
			{
				//
				// Get Supplier
				//
				_session.Context.LogDebugMessage(LogLevel.DEBUG, "Getting supplier by code: {0}", parameters.SupplierCode);

				var supplier = SupplierFactory.Factory.Fetch(parameters.SupplierCode);
				
				//
				// Create 'Invoice Order Items' Adjustment record
				//
				using (var coordinator = new POPMatchInvCredCoordinator())
				{
					//
					// Update Coordinator record
					//
					SetProperty(coordinator, "MatchInvoices", true);
					SetProperty(coordinator, "Supplier", supplier);
					SetProperty(coordinator, "InvoiceCreditDate", parameters.Date);
					SetProperty(coordinator, "InvoiceCreditNo", parameters.Reference);
					// Goods and tax values are passed straight to the coordinator; null amounts
					// are skipped by SetProperty.
					SetProperty(coordinator, "InvCredGoodsValue", parameters.NetAmount);
					SetProperty(coordinator, "InvCredTaxValue", parameters.TaxAmount);

					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Populating order items");

					coordinator.PopulateInvCredItems();

					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Line Count = {0}", coordinator.InvCredItems.Count);

					//
					// Query OrderItems based on criteria
					//
					var order_items = coordinator.InvCredItems;

					// Or is needed because one line has a single DocumentNo, so under And, two
					// order number filters could never both hold for the same line.
					order_items.Query.Filters.LogicalOperator = LogicalOperator.Or;

					foreach (var order_no in parameters.Items.Select(item => item.OrderNo).Distinct())
					{
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Adding filter for order no '{0}'", order_no);

						order_items.Query.Filters.Add(new Filter("DocumentNo", order_no));
					}

					// Running the query narrows order_items to the lines of the listed orders
					// before matching.
					order_items.Find();

					//
					// Lock items whilst adjusting
					//
					_session.Context.LogDebugMessage(LogLevel.DEBUG, "Locking invoice order items");

					coordinator.LockingCoordinator.Lock();

					try
					{
						AdjustInvoiceOrderItems(order_items, parameters.Items);

						//
						// Post invoice
						//
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Posting invoice record");

						// If Post returns another type, the cast throws InvalidCastException,
						// which the outer catch turns into a false result.
						var batch_entry = (PendingPurchaseInvoiceBatchEntry)coordinator.Post();

						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Getting TradingNotificationInstrument");

						// The first batch item's instrument is taken as the invoice; an empty
						// BatchItems throws and is caught the same way.
						var instrument = batch_entry.BatchItems[0].Instrument;

						//
						// Update Invoice invoice_no
						//
						SetProperty(instrument, "InstrumentNo", parameters.Reference);
						
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Updating invoice record");

						// Saves the reference as the instrument number; invoice_no is then read
						// back from the instrument.
						instrument.Update();

						_session.Context.LogDebugMessage(LogLevel.DEBUG, "InvoiceNo = {0}", instrument.InstrumentNo);

						invoice_no = instrument.InstrumentNo;

						result = true;
					}
					finally
					{
						_session.Context.LogDebugMessage(LogLevel.DEBUG, "Unlocking invoice order items");

						coordinator.LockingCoordinator.Unlock();
					}
				}
			}
			catch (Exception exception)
			{
				_session.Context.LogException(LogLevel.ERROR, exception);

				_session.Context.LogUserErrorMessage(exception.Message);

				result = false;
			}
			
			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Finished InvoiceOrderItems");

			return result;
		}

		/// <summary>
		/// Selects each invoiced order line, sets its quantity and discounted unit price, and
		/// selects the GRN line it is invoiced against. The first order line that matches and is not
		/// already selected for another item is used.
		/// </summary>
		private void AdjustInvoiceOrderItems(POPInvCredItems order_items, List<InvoiceOrderItem> items_to_match)
		{
			if (items_to_match == null || items_to_match.Count == 0)
			{ throw new ArgumentNullException("items_to_match"); }

			//
			// Match order items by
			//	(1) Item Code
			//	(2) Description
			//
			_session.Context.LogDebugMessage(LogLevel.DEBUG, "Matching invoice order items");

			// Stops two invoice items from selecting the same order line. For example, two items
			// with item code X on order P, against lines X1 then X2, take X1 and then X2.
			var matched_items = new HashSet<POPInvCredItem>();

			foreach (var item_to_match in items_to_match)
			{
				//
				// Find matching order item
				//
				POPInvCredItem order_item = null;

				_session.Context.LogDebugMessage(LogLevel.DEBUG, "Looking for order item: OrderNo='" + item_to_match.OrderNo + "', Description='" + item_to_match.Description + "', ItemCode='" + item_to_match.ItemCode + "'");
				
				// The enumeration order of order_items decides which of several equally matching
				// lines is picked.
				foreach (POPInvCredItem item in order_items)
				{
					if (!matched_items.Contains(item) && MatchInvoiceOrderItem(item_to_match, item))
					{
						order_item = item;
						break;
					}
				}

				//
				// Make sure that an order item was found
				//
				if (order_item == null)
				{
					throw new Exception("Could not find matching order item (Description='" + item_to_match.Description + "'; ItemCode='" + item_to_match.ItemCode + "'; OrderNo='" + item_to_match.OrderNo + "')");
				}

				//
				// Update matching order item
				//
				matched_items.Add(order_item);
				SetProperty(order_item, "IsSelected", true);
				// Quantity and discounted price come from the invoice item; null values are
				// skipped by SetProperty and leave the line's own values.
				SetProperty(order_item, "InvoiceCreditQuantity", item_to_match.Quantity);
				SetProperty(order_item, "NewDiscountedUnitPrice", item_to_match.DiscountUnitPrice);

				//
				// Make sure that the SupplierGRN was found
				//
				if (string.IsNullOrEmpty(item_to_match.GRN) && string.IsNullOrEmpty(item_to_match.SupplierGRN))
				{
					// An item with no GRN reference passes only when the line does not require
					// confirmation.
					if (InvoiceOrderItemRequiresConfirmation(order_item))
					{
						throw new ArgumentException("Unable to match order item GRN line - GRN and/or SupplierGRN is required", "item_to_match");
					}
				}
				else
				{
					//
					// Find matching order line GRN
					//
					POPMatchInvCredGRNLine order_line = null;

					// The first GRN line matching either reference is selected, so each invoice
					// item selects at most one GRN line.
					foreach (POPMatchInvCredGRNLine line in order_item.GRNLines)
					{
						if (MatchInvoiceOrderGrnLine(item_to_match, line))
						{
							order_line = line;
							break;
						}
					}
					
					//
					// Update matching order line GRN selection
					//
					if (order_line != null)
					{
						SetProperty(order_line, "IsSelected", true);
					}
					else
					{
						throw new Exception("Could not find a matching GRN line for order item '" + item_to_match.ItemCode + "' (OrderNo=" + item_to_match.OrderNo + ", GRN=" + item_to_match.GRN + ", SupplierGRN=" + item_to_match.SupplierGRN + ")");
					}
				}
			}
		}

		/// <summary>
		/// Return lines decide from their order return line's confirmation intent; every other line
		/// type uses the global setting, read from a new POPSetting that is disposed immediately.
		/// </summary>
		private static bool InvoiceOrderItemRequiresConfirmation(POPInvCredItem order_item)
		{
			if (order_item.LineType == LineTypeEnum.LineTypeReturn)
			{
				return order_item.POPOrderReturnLine.ConfirmationIntentType == POPConfirmationIntentEnum.POPConfirmationIntentQuery;
			}

			using (var pop_settings = new POPSetting())
			{
				return pop_settings.MatchInvCredToOrdRetOnly;
			}
		}

		/// <summary>
		/// Validation runs for each candidate line. The order number is compared with DocumentNo,
		/// and the item code is tried before the description.
		/// </summary>
		private bool MatchInvoiceOrderItem(InvoiceOrderItem item_to_match, POPInvCredItem order_item)
		{
			//
			// Validate received details
			//
			if (string.IsNullOrEmpty(item_to_match.OrderNo))
			{
				throw new ArgumentException("Unable to match order item - Order No is required", "item_to_match");
			}
			else if (string.IsNullOrEmpty(item_to_match.ItemCode) && string.IsNullOrEmpty(item_to_match.Description))
			{
				throw new ArgumentException("Unable to match order item - Item Code or Description is required", "item_to_match");
			}

			//
			// Records in same order no?
			//
			if (string.Equals(item_to_match.OrderNo, order_item.DocumentNo, StringComparison.CurrentCultureIgnoreCase))
			{
				//
				// Items are for same stock code?
				//
				if (!string.IsNullOrEmpty(item_to_match.ItemCode) && string.Equals(item_to_match.ItemCode, order_item.ItemCode, StringComparison.CurrentCultureIgnoreCase))
				{
					_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPInvCredItem matched by item code '" + order_item.ItemCode + "' on order no '" + item_to_match.OrderNo + "'");

					return true;
				}

				//
				// Items are for same description?
				//
				else if (!string.IsNullOrEmpty(item_to_match.Description) && string.Equals(item_to_match.Description, order_item.ItemDescription, StringComparison.CurrentCultureIgnoreCase))
				{
					_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPInvCredItem matched by description '" + order_item.ItemDescription + "' on order no '" + item_to_match.OrderNo + "'");

					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// The GRN number is tried before the supplier GRN. When called from
		/// AdjustInvoiceOrderItems, the validation never fires, because that caller reaches here
		/// only when one of the two is present.
		/// </summary>
		private bool MatchInvoiceOrderGrnLine(InvoiceOrderItem item_to_match, POPMatchInvCredGRNLine order_line)
		{
			//
			// Validate received details
			//
			if (string.IsNullOrEmpty(item_to_match.GRN) && string.IsNullOrEmpty(item_to_match.SupplierGRN))
			{
				throw new ArgumentException("Unable to match order item GRN line - GRN and/or SupplierGRN is required", "item_to_match");
			}

			//
			// Items are for same grn?
			//
			if (!string.IsNullOrEmpty(item_to_match.GRN) && string.Equals(item_to_match.GRN, order_line.GRNNo, StringComparison.CurrentCultureIgnoreCase))
			{
				_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPMatchInvCredGRNLine matched by GRNNo '" + order_line.GRNNo + "'");

				return true;
			}
			//
			// Items are for same supplier grn?
			//
			else if (!string.IsNullOrEmpty(item_to_match.SupplierGRN) && string.Equals(item_to_match.SupplierGRN, order_line.SupplierGRNNo, StringComparison.CurrentCultureIgnoreCase))
			{
				_session.Context.LogDebugMessage(LogLevel.DEBUG, "POPMatchInvCredGRNLine matched by SupplierGRNNo '" + order_line.SupplierGRNNo + "'");

				return true;
			}

			return false;
		}

		/// <summary>
		/// Reflection uses the static type argument DataType, not the runtime type, so the property
		/// must exist on the declared type. A missing name makes GetProperty return null and
		/// SetValue then throws. The value test passes for any non-null value, empty strings
		/// included.
		/// </summary>
		private void SetProperty<DataType>(DataType invoice_instrument, string property_name, object value)
		{
			var type = typeof(DataType);

			if (value != null || value is string && !string.IsNullOrEmpty((string)value))
			{
				_session.Context.LogDebugMessage(LogLevel.DEBUG, "Setting {0} field '{1}' = '{2}'", type.Name, property_name, value);
				
				// SetValue throws if the value's type cannot be assigned to the property.
				type.GetProperty(property_name).SetValue(invoice_instrument, value);
			}
			else
			{
				_session.Context.LogDebugMessage(LogLevel.TRACE, "Skipping {0} field '{1}'", type.Name, property_name);
			}
		}

		/// <summary>
		/// The text labelled Narrative shows ItemDescription, and a line without a stock item
		/// prints a blank stock code.
		/// </summary>
		private string GetPOPReceiptReturnItemDetailsAsFormattedString(POPReceiptReturnItem receipt_item)
		{
			return string.Format(
				"Type={0}; Narrative='{1}'; StockItemCode={2}; StockUnitOriginalQuantity={3}; StockUnitOutstandingQuantity={4}; OrderNo={5}",
				receipt_item.LineType, receipt_item.ItemDescription, receipt_item.StockItem?.Code, receipt_item.StockUnitOriginalQuantity, receipt_item.StockUnitOutstandingQuantity, receipt_item.OrderReturnNo);
		}
	}
}
