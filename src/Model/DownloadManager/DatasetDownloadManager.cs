/*
 * Runs the session's background downloads on one worker task in a fixed order: reference data,
 * customers, trucks, then waste inventory. Each step is wrapped so that a failure is logged and
 * the next step still runs. A shared cancellation token skips steps that have not begun and ends
 * the paged loops between pages. Customers are fetched incrementally from the time the last
 * complete download started; trucks are fetched in full, page by page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using GenLib.Utils;

using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model.DownloadManager
{
    /// <summary>
    /// Downloads the session's data sets in the background: reference data, customers, trucks and waste inventory.
    /// </summary>
    class DatasetDownloadManager
    {
        private static readonly string LogSource = "DatasetDownloadManager";
        private const string CustomersDownloadedTimeKey = "CustomersLastDownloadTime";
        private const int PageSize = 500;

        private readonly Session _session;
        private CancellationTokenSource _cancellation;

        public DatasetDownloadManager(Session session)
        {
            _session = session;
        }

        public Task StartAll()
        {
            // Starting again cancels the previous run. That run stops at its next token check
            // while the new one begins.
            CancelAll();
            var cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            var token = cancellation.Token;

            Logger.Info(LogSource, "Starting background downloads.");
            return Task.Run(() =>
            {
                Download("reference data", DownloadReferenceData, token);
                Download("customers", () => DownloadCustomers(token), token);
                Download("trucks", () => DownloadTrucks(token), token);
                Download("waste inventory", () => SessionRepository.SaveWasteInventory(_session.Service.GetWasteInventory()), token);
                Logger.Info(LogSource, token.IsCancellationRequested ? "Background downloads cancelled." : "Background downloads finished.");
            });
        }

        public void CancelAll()
        {
            if (_cancellation == null) return;

            Logger.Info(LogSource, "Cancelling background downloads.");
            _cancellation.Cancel();
            _cancellation = null;
        }

        private void Download(string name, Action download, CancellationToken token)
        {
            // A cancelled run skips the remaining steps, but a step that is already running stops
            // only where it checks the token itself.
            if (token.IsCancellationRequested) return;

            try
            {
                Logger.Info(LogSource, string.Format("Downloading {0}...", name));
                download();
            }
            catch (Exception e)
            {
                Logger.Error(LogSource, string.Format("Failed to download {0}: {1}", name, e.Message));
            }
        }

        private void DownloadReferenceData()
        {
            _session.LoadContainerTypes(true);
            _session.LoadWasteTypes(true);
            _session.LoadVendors(true);
            _session.LoadCustomerMaterialPrices();
        }

        private void DownloadCustomers(CancellationToken token)
        {
            DateTime updatedAfter = SessionRepository.GetGenericInfo<DateTime>(CustomersDownloadedTimeKey);
            // The start time, not the finish time, becomes the next cut-off, so records changed
            // during the download are fetched again next time.
            DateTime startTime = DateTime.Now;
            bool hasMore = true;
            // With PageSize 500 the offsets are 0, 500, 1000 and so on, until the service reports
            // no further page.
            for (int offset = 0; hasMore && !token.IsCancellationRequested; offset += PageSize)
            {
                CustomerRepository.SaveCustomers(_session.Service.GetCustomers(updatedAfter, offset, PageSize, out hasMore));
            }

            // The cut-off advances only when the loop finished uncancelled. A cancelled or failed
            // run keeps the old time and repeats from it.
            if (!token.IsCancellationRequested)
            {
                SessionRepository.SetGenericInfo(CustomersDownloadedTimeKey, startTime);
            }
        }

        private void DownloadTrucks(CancellationToken token)
        {
            bool hasMore = true;
            for (int offset = 0; hasMore && !token.IsCancellationRequested; offset += PageSize)
            {
                TruckRepository.SaveTrucks(_session.Service.GetTrucks(offset, PageSize, out hasMore));
            }
        }
    }
}
