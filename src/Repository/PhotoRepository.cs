/*
 * Reads and writes Photo rows together with the SyncInfo row they point to through SyncInfoId.
 * Every read attaches that SyncInfo, or a new empty one when none matches, and copies its Status
 * onto the photo's own SyncStatus column. Saving writes the SyncInfo first so its Id can be stored
 * on the photo. Deletion only sets a flag, which the ticket and new-photo queries filter out.
 */
using System.Collections.Generic;
using System.Linq;

using GenLib.Utils;

using WeighbridgeModule.Model;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.Repository
{
    class PhotoRepository
    {
        public static Photo GetById(int id)
        {
            var item = SQLiteDb.Conn.Find<Photo>(id);
            LoadSyncInfo(item);

            return item;
        }

        public static List<Photo> GetByTicketNumber(string ticketNum)
        {
            var items = SQLiteDb.Conn.Table<Photo>().Where(item => item.TicketNumber == ticketNum && !item.Deleted).ToList();
            foreach (var item in items)
            {
                LoadSyncInfo(item);
            }
            return items;
        }

        private static void LoadSyncInfo(Photo photo)
        {
            if (photo == null) return;

            var infos = SQLiteDb.Conn.Table<SyncInfo>().Where(item => photo.SyncInfoId == item.Id);
            photo.Sync = infos.FirstOrDefault();
            // Substituting an empty SyncInfo lets callers such as GetNewPhotos read Sync without a
            // null check.
            if (photo.Sync == null) photo.Sync = new SyncInfo();
            photo.SyncStatus = photo.Sync.Status;
        }

        public static void Save(Photo item)
        {
            SQLiteDb.Conn.InsertOrReplace(item.Sync);
            // Id.Value throws if the SyncInfo still has no Id after its save, and in that case the
            // photo itself is not saved.
            item.SyncInfoId = item.Sync.Id.Value;
            item.SyncStatus = item.Sync.Status;
            SQLiteDb.Conn.InsertOrReplace(item);
        }

        public static List<Photo> GetNewPhotos()
        {
            var items = SQLiteDb.Conn.Table<Photo>().Where(item => item.SyncStatus == SyncStatus.LocalModified && !item.Deleted);
            var result = new List<Photo>();
            foreach (var item in items)
            {
                LoadSyncInfo(item);
                
                // Candidates are selected by the SyncStatus column, then any whose sync record has
                // a critical last error or is in progress are left out.
                if (item.Sync.LastErrorIsCritical || item.Sync.InProgress)
                {
                    continue;
                }
                
                result.Add(item);
            }
            return result;
        }

        public static void DeletePhoto(Photo photo)
        {
            if (photo == null) return;

            photo.Deleted = true;
            // A photo with no Id is only flagged in memory; nothing is written to the database.
            if (photo.Id.HasValue)
            {
                SQLiteDb.Conn.Update(photo);
            }
        }
    }
}
