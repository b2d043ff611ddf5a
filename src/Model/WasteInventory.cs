/*
 * Keeps per-site waste stock levels and rolls ticket amounts into them. UpdateWasteInventory takes
 * tickets newer than a stored file-time watermark, skips any that are not Completed or Invoiced or
 * are already marked as counted, and hands each remaining one to UpdateWasteInventoryByTicket.
 * That method adds or subtracts the ticket amount on every matching inventory record and saves
 * them. The per-ticket flags and the watermark are both kept as SessionRepository generic info,
 * under the tag name plus ticket number and the tag name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model
{
	public class WasteInventory
	{
		[SQLite.PrimaryKey, SQLite.Unique]
		public string Id { get; set; }

		public string SiteId { get; set; }

		public string WasteTypeCode { get; set; }

		public string SubLocationVendorId { get; set; }

		public decimal Capacity { get; set; }

		public int CapacityWarningPercent { get; set; }

		/// <summary>
		/// Returns false when capacity or stock is zero or negative; otherwise Stock 80, Capacity
		/// 100 and warning 80 gives 80% and returns true.
		/// </summary>
		public bool HasExceededWarningPercent()
		{
			if (Capacity <= 0 || Stock <= 0)
				return false;

			var capacityPercentageUsed = Stock/Capacity*100;
			return (capacityPercentageUsed >= CapacityWarningPercent);
		}

		public decimal Stock { get; set; }

		/// <summary>
		/// Zero when Capacity is zero or negative, which avoids dividing by zero; otherwise it can
		/// go above 100 or below 0, since Stock has no bounds here.
		/// </summary>
		public decimal UsedPercentage
		{
			get
			{
				if (Capacity <= 0)
					return 0;

				return (Stock / Capacity * 100);
			}
		}

		public string Uom { get; set; }

		public bool Active { get; set; } = true;
	}

	class WasteInventoryManager
	{
		private static readonly string LogSource = "WasteInventoryManager";

		public void UpdateWasteInventory()
		{
			var tagName = "WasteInventoryLastUpdatedTime";
			// The watermark is a Windows file time, matching the ToFileTime comparisons in the
			// loop below.
			var wasteInventoryLastUpdatedTime = Repository.SessionRepository.GetGenericInfo<long>(tagName);
			// get all tickets' whose waste inventory has not been updated
			var tickets = TicketRepository.GetTickets(new TicketSearchFilter
			{
				LastUpdatedTime = DateTime.FromFileTime(wasteInventoryLastUpdatedTime),
				OpenTicketsOnly = false
			});
			Logger.Info(LogSource, string.Format("Updating Waste Inventory, last updated: {0}. Tickets: {1}", wasteInventoryLastUpdatedTime, tickets.Count));

			// Advances to the latest timestamp among counted tickets, so the next run starts after
			// it.
			long newWasteInventoryLastUpdatedTime = wasteInventoryLastUpdatedTime;
			//update the inventory
			foreach (Ticket ticket in tickets)
			{
				if (ticket.Status != TicketStatus.Completed && ticket.Status != TicketStatus.Invoiced)
				{
					Logger.Info(LogSource,string.Format("Ignoring ticket #{0} because its status is {1}.",ticket.TicketNumber,ticket.Status));
					continue;
				}
				if (ticket.UpdateTimeStamp == null)
					continue;

				// Tickets at or before the watermark were handled by an earlier run.
				if (ticket.UpdateTimeStamp.Value.ToFileTime() <= wasteInventoryLastUpdatedTime)
					continue;

				// a completed ticket updated later (e.g. invoiced) is counted once only
				if (Repository.SessionRepository.GetGenericInfo<bool>(tagName + "." + ticket.TicketNumber))
					continue;

				UpdateWasteInventoryByTicket(ticket);
				// The flag is set even when no inventory record matched, so the ticket is not
				// tried again.
				Repository.SessionRepository.SetGenericInfo(tagName + "." + ticket.TicketNumber, true);
				if (ticket.UpdateTimeStamp.Value.ToFileTime() > newWasteInventoryLastUpdatedTime)
					newWasteInventoryLastUpdatedTime = ticket.UpdateTimeStamp.Value.ToFileTime();
			}

			// Written only after the loop; if the loop throws, the flags already set still keep
			// those tickets from being counted twice.
			Repository.SessionRepository.SetGenericInfo(tagName, newWasteInventoryLastUpdatedTime);
		}

		private void UpdateWasteInventoryByTicket(Ticket ticket)
		{
			Logger.Info(LogSource, string.Format("Updating Waste Inventory using ticket {0} (Waste: {1}, sub-location: {2})", ticket.TicketNumber, ticket.WasteType, ticket.SubLocationId));
			//get the Waste Inventory record
			var wasteInventories = Repository.SessionRepository.GetWasteInventory(ticket.WasteType, ticket.SubLocationId);
			if (wasteInventories == null || wasteInventories.Count == 0)
			{ 
				Logger.Info(LogSource, "Didn't find Waste Inventory.");
				return;
			}
			Logger.Info(LogSource, string.Format("Found {0} Waste Inventory.", wasteInventories.Count));

			var wasteInventoriesToUpdate = new List<WasteInventory>();
			//for each waste inventory, recalculate the stock
			foreach (WasteInventory wasteInventory in wasteInventories)
			{
				Logger.Info(LogSource, string.Format("Updating waste inventory: Site:{0}, Type:{1}, SubLoc={2}. Stock={3}, Uom={4}",
									wasteInventory.SiteId, wasteInventory.WasteTypeCode, wasteInventory.SubLocationVendorId, wasteInventory.Stock, wasteInventory.Uom));
				//get the UOM type (WEIGHT/VOLUME/QUANTITY
				var uomType = BillingInfo.GetBillingUnitType(wasteInventory.Uom);
				//is match the ticket billing type
				if (uomType != ticket.BillingUnitType)
				{
					// A record whose unit type differs from the ticket's billing type is left
					// unchanged and not saved.
					Logger.Warn(LogSource, string.Format("Site UOM type ({0}) doesn't match ticket's billing type ({1})", uomType, ticket.BillingUnitType));
					continue;
				}

				decimal amount = 0;
				if (uomType == TicketBillingType.Weight)
				{
					UnitOfMessure weightUnit;
					// A weight unit that cannot be parsed skips the record rather than assuming a
					// unit.
					if (WeightData.TryParseUnitOfMeasurement(wasteInventory.Uom, out weightUnit) == false)
					{
						Logger.Warn(LogSource, string.Format("Site UOM ({0}) is invalid weight uom.", wasteInventory.Uom));
						continue;
					}

					// The ticket's net weight is converted into the record's own unit before it is
					// added.
					amount = (decimal)ticket.WeightNet.ConvertTo(weightUnit).Amount;
				}
				else if (uomType == TicketBillingType.Volume)
				{
					amount = ticket.VolumeAmount;
				}
				else if (uomType == TicketBillingType.Quantity)
				{
					amount = ticket.Quantity;
				}
				var beforeValue = wasteInventory.Stock;

				//if it is Out service, reduce Stock
				if (ticket.ServiceFunction == TicketServiceFunction.Out)
				{
					// An Out ticket subtracts: Stock 10 with amount 3 becomes 7, while any other
					// service function gives 13.
					amount = -amount;
				}

				//update waste inventory
				wasteInventory.Stock = wasteInventory.Stock + amount;
				// Only records that reach this point are saved; with an unit type not handled
				// above the amount stays 0 and the record is saved with its stock unchanged.
				wasteInventoriesToUpdate.Add(wasteInventory);
				Logger.Info(LogSource, string.Format("Updated waste inventory: Site:{0}, SubLoc:{1}, Type={2}. Old Stock={3}, New Stock={4}, Change={5}, UOM={6}",
																	wasteInventory.SiteId, wasteInventory.SubLocationVendorId, wasteInventory.WasteTypeCode,
																	beforeValue, wasteInventory.Stock, amount, wasteInventory.Uom));
			}

			//save it
			Repository.SessionRepository.SaveWasteInventory(wasteInventoriesToUpdate);
		}

	}
}
