/*
 * Drives Session and MainViewModel over a local cache seeded with truck TRK1 linked to customer
 * 5001, with the ticket counter reset to 1234 so numbers come out as 12340001, 12340002 and so on.
 * The tests cover numbering, sub tickets and their temporary numbers, the New, Open, Completed and
 * Deleted statuses with their log messages, photo files and their removal, merging of downloaded
 * copies, and clearing the cache. Dispose logs the view model off after each test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using WeighbridgeModule.Config.Scale;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J5, J6, J7, J13, J16: tickets made, edited, saved, with photos, in the local cache.
    /// </summary>
    public class TicketTests : IDisposable
    {
        readonly Session _session;
        readonly MainViewModel _main;

        public TicketTests()
        {
            TestEnvironment.Reset();
            // With seed 1234 the first ticket is "12340001": the seed followed by a four-digit
            // sequence starting at 1.
            SessionRepository.ResetTicketNumber(1234);
            TruckRepository.SaveTruck(new Truck { TruckNumber = "TRK1", PlateNumber = "ABC123", CustomerNumber = 5001 });
            CustomerRepository.SaveCustomer(new Customer { CustomerNumber = 5001, Name = "Green Gardens", AddressLine1 = "1 Main St", City = "Dubbo", State = "NSW", PostalCode = "2830" });
            _session = TestEnvironment.NewSession();
            _main = new MainViewModel(_session);
        }

        public void Dispose()
        {
            _main.LogOff();
        }

        [Fact]
        public void AddTicket_NumbersTheTicketAndLinksTruckCustomerAndTaxRate()
        {
            TicketViewModel vm = _main.AddTicket("TRK1", "Scale1", ScaleDirection.In);

            // The customer comes from the truck's record (TRK1 gives 5001), the tax rate from the
            // session's InvoiceSetting, and the site from the session's user. The ticket is still
            // New, not yet Open.
            Assert.Equal("12340001", vm.Ticket.TicketNumber);
            Assert.Equal(TicketStatus.New, vm.Ticket.Status);
            Assert.Equal(5001M, vm.Ticket.CustomerNumber);
            Assert.Equal(0.1M, vm.Ticket.TaxRate);
            Assert.Equal(1, vm.Ticket.ScaleSiteNumber);
            Assert.Equal("Created.", vm.Ticket.Logs.Single().Message);
            Assert.Equal("Scale1", vm.SelectedScaleId);

            // a truck not known locally is linked to the cash customer
            Assert.Equal(1M, _session.CreateNewTicket("UNKNOWN").CustomerNumber);
            // A whitespace-only truck number counts as missing and throws instead of creating a
            // ticket.
            Assert.Throws<ArgumentNullException>(() => _session.CreateNewTicket(" "));
        }

        [Fact]
        public void AddTicket_WithSubTicket_ReplacesTemporaryNumberAndEditReturnsDetails()
        {
            Ticket master = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 8000);
            Ticket sub = _session.CreateNewSubTicket(master);
            // The sub ticket carries a temporary number until its master is saved.
            Assert.True(Session.IsTemporaryTicketNumber(sub));
            master.SubTickets.Add(sub);

            // Saving the master numbers it first and its sub ticket next, links the sub to the
            // master and opens it. The counter has moved by two, so the next ticket gets 12340003.
            _session.AddTicket(master);

            Assert.Equal("12340001", master.TicketNumber);
            Assert.Equal("12340002", sub.TicketNumber);
            Assert.Equal(master.TicketNumber, sub.MasterTicketNumber);
            Assert.Equal(TicketStatus.Open, sub.Status);
            Assert.Equal("12340003", _session.CreateNewTicket("TRK1").TicketNumber);

            TicketViewModel vm = _main.EditTicket(master.TicketNumber, "Scale1", ScaleDirection.Out);
            Ticket loaded = vm.Ticket;
            Assert.Equal(TicketStatus.Open, loaded.Status);
            Assert.Equal(SyncStatus.LocalModified, loaded.Sync.Status);
            Assert.Equal("12340002", loaded.SubTickets.Single().TicketNumber);
            // Net weight is 12000 − 8000 = 4000 kg. The customer's name and address are filled
            // from the seeded customer record when the ticket is loaded for editing.
            Assert.Equal(4000F, loaded.WeightNet.ConvertTo(GenLib.Periphery.Scale.UnitOfMessure.Kilogram).Amount);
            Assert.Equal("Green Gardens", loaded.CustomerName);
            Assert.Contains("Dubbo", loaded.CustomerAddress);
            Assert.Equal("Created.", loaded.Logs.First().Message);
        }

        [Fact]
        public void SaveCompleteModifyDelete_SetStatusesAndLogs()
        {
            Ticket open = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 8000);
            _session.AddTicket(open);
            // A ticket that is already saved cannot be added again.
            Assert.Throws<InvalidOperationException>(() => _session.AddTicket(open));

            open.Comment = "Load checked";
            _session.ModifyOpenTicket(open);
            // The log keeps one entry per step, in order: created, modified, completed. A
            // completed ticket cannot then be deleted.
            _session.CompleteOpenTicket(open);
            Ticket completed = _session.LoadTicketDetail(open.TicketNumber);
            Assert.Equal(TicketStatus.Completed, completed.Status);
            Assert.Equal("Load checked", completed.Comment);
            Assert.Equal(new[] { "Created.", "Ticket is modified.", "Ticket is completed." }, completed.Logs.Select(e => e.Message));
            Assert.Throws<InvalidOperationException>(() => _session.DeleteTicket(completed));

            Ticket direct = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.Out, 9000, 15000);
            // AddTicketAndComplete saves a new ticket straight to Completed in one call.
            _session.AddTicketAndComplete(direct);
            Assert.Equal(TicketStatus.Completed, _session.LoadTicketDetail(direct.TicketNumber).Status);

            Ticket toDelete = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 0);
            _session.AddTicket(toDelete);
            // Deleting marks the ticket Deleted and ends its log with an Error entry; the ticket
            // can still be loaded afterwards.
            _session.DeleteTicket(toDelete);
            Ticket deleted = _session.LoadTicketDetail(toDelete.TicketNumber);
            Assert.Equal(TicketStatus.Deleted, deleted.Status);
            Assert.Equal(LogType.Error, deleted.Logs.Last().LogType);

            Ticket sub = _session.CreateNewSubTicket(deleted);
            // AddTicket refuses a sub ticket on its own and reports it with this message.
            var ex = Assert.Throws<InvalidOperationException>(() => _session.AddTicket(sub));
            Assert.Equal("Cannot save sub ticket directly.", ex.Message);
        }

        [Fact]
        public void SaveTicketWithoutChecking_AddsNewSubTicketToSavedTicket()
        {
            Ticket master = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 8000);
            _session.AddTicket(master);

            master.SubTickets.Add(_session.CreateNewSubTicket(master));
            // Saves a master that is already in the cache, giving its new sub ticket the next
            // number, 12340002, and logging a modification.
            _session.SaveTicketWithoutChecking(master);

            Ticket loaded = _session.LoadTicketDetail(master.TicketNumber);
            Assert.Equal("12340002", loaded.SubTickets.Single().TicketNumber);
            Assert.Equal("Ticket is modified.", loaded.Logs.Last().Message);
        }

        [Fact]
        public void Photos_SavedAsJpegAndRemovedFileDeletedAtNextSave()
        {
            Ticket ticket = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 8000);
            // The photo is attached before the first save. Saving writes it as a file under
            // AttachmentFileFolder and lists it among the new photos.
            var photo = _session.AddPhotoToTicket(ticket, new GenLib.Camera.Photo { Image = new Bitmap(40, 30), Description = "Front" });
            _session.AddTicket(ticket);

            string file = Path.Combine(_session.AttachmentFileFolder, photo.FileName);
            byte[] bytes = File.ReadAllBytes(file);
            // JPEG files begin with the marker bytes FF D8, so this checks the format without
            // decoding the image.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
            Assert.Equal("Front", PhotoRepository.GetNewPhotos().Single().Description);
            Assert.Equal(photo.GenerationTimeUTC, PhotoRepository.GetNewPhotos().Single().GenerationTimeUTC);

            _session.RemovePhotoFromTicket(ticket, photo);
            // Removing a photo leaves its file in place. The file and its entry among the new
            // photos go only at the next save of the ticket.
            Assert.True(File.Exists(file));
            _session.ModifyOpenTicket(ticket);

            Assert.False(File.Exists(file));
            Assert.Empty(_session.LoadTicketDetail(ticket.TicketNumber).Photos);
            Assert.Empty(PhotoRepository.GetNewPhotos());
        }

        [Fact]
        public void SaveAndMergeDownloadedTickets_KeepsLocalMasterAndCountsLocalSubTickets()
        {
            Ticket master = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 8000);
            master.Comment = "Local note";
            Ticket sub = _session.CreateNewSubTicket(master);
            sub.TotalChargeExcTax = 20;
            master.SubTickets.Add(sub);
            _session.AddTicket(master);
            // The sync-info id is read before the merge to show that merging keeps the same
            // record.
            int syncInfoId = TicketRepository.GetTicketWithSyncStatus(master.TicketNumber).SyncInfoId;

            // The downloaded copies differ from the local ones in comment and sub-ticket charge.
            TicketRepository.SaveAndMergeDownloadedTickets(new System.Collections.Generic.List<Ticket>
            {
                new Ticket { TicketNumber = master.TicketNumber, TruckNumber = "TRK1", Comment = "Server copy" },
                new Ticket { TicketNumber = sub.TicketNumber, MasterTicketNumber = master.TicketNumber, TruckNumber = "TRK1", TotalChargeExcTax = 5 },
            });

            Ticket merged = TicketRepository.GetTicketWithSyncStatus(master.TicketNumber);
            // The local master is LocalModified, so the merge keeps its comment, sync info and
            // status. The totals come from the local sub ticket (charge 20, tax 20 × 0.1 = 2), not
            // from the downloaded charge of 5.
            Assert.Equal("Local note", merged.Comment);
            Assert.Equal(syncInfoId, merged.SyncInfoId);
            Assert.Equal(SyncStatus.LocalModified, merged.Sync.Status);
            Assert.Equal(20M, merged.SubTicketsTotalChargeExcTax);
            Assert.Equal(2M, merged.SubTicketsTax);
        }

        [Fact]
        public void ClearCache_EmptiesTablesAndDeletesAttachments()
        {
            Ticket ticket = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 12000, 8000);
            var photo = _session.AddPhotoToTicket(ticket, new GenLib.Camera.Photo { Image = new Bitmap(4, 4) });
            _session.AddTicket(ticket);

            // ClearCache is static and removes tickets, customers, trucks and attachment files
            // alike. The session object remains usable, but its lookups then find nothing.
            Session.ClearCache();

            Assert.Null(_session.LoadTicketDetail(ticket.TicketNumber));
            Assert.Equal(0, CustomerRepository.GetCustomersCount());
            Assert.Empty(TruckRepository.GetTrucks("TRK1"));
            Assert.False(File.Exists(Path.Combine(_session.AttachmentFileFolder, photo.FileName)));
        }
    }
}
