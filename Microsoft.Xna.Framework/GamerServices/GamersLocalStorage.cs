/*
 * Persists non-guest signed-in gamers to a binary cache file under application data and reads them
 * back. On each read it first migrates an older file format. Add/update and delete always rewrite
 * the whole list: they read the full list through TryReadGamersFromFile, change it in memory and
 * hand it back to WriteGamersToFile. Between BeginBulkUpdate and EndBulkUpdate, writes are
 * deferred. The first list written is held in static state, and reads return that same instance,
 * so each change lands on it and EndBulkUpdate writes it once. Read and write failures are logged,
 * shown through Guide.ShowMessage and reported as false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using System.Text;
using Velrovia.IO;
using Microsoft.Xna.Framework.Resources;
using System.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    static class GamersLocalStorage
    {

        /// <summary>
        /// Full path of the current cache file, resolved once in the static constructor from
        /// FileName.
        /// </summary>
        static string GamersCacheFilePath;
        /// <summary>
        /// The old file name is used only by migration; every current read and write goes to
        /// FileName.
        /// </summary>
        const string OldFileName = "gamers.cache";
        const string FileName = "gamers2.cache";
        /// <summary>
        /// Written as the first ushort of every file; the reader reads it back, but its field
        /// layout does not branch on it.
        /// </summary>
        const ushort FileVersion = 3;
        static readonly Encoding TextEncoding = Encoding.UTF8;

        /// <summary>
        /// While true, WriteGamersToFile only records the list in bulkUpdateGamers, and
        /// EndBulkUpdate clears the flag and performs the single real write.
        /// </summary>
        static bool isInBulkUpdate = false;
        /// <summary>
        /// Null until the first write inside a bulk update; every later write in that update must
        /// pass this same list instance or an InvalidOperationException is thrown.
        /// </summary>
        static List<SignedInGamer> bulkUpdateGamers;

        static GamersLocalStorage()
        {
            GamersCacheFilePath = ApplicationData.GetFullPath(FileName);
        }

        /// <summary>
        /// Returns true after a full rewrite of the file, or at once during a bulk update after the
        /// list is recorded.
        /// </summary>
        static bool WriteGamersToFile(List<SignedInGamer> gamers)
        {
            // During a bulk update, gamers are persisted onto disk in one go when the update ends.
            if (isInBulkUpdate)
            {
                if (bulkUpdateGamers == null)
                {
                    // Holding the reference is enough because both readers return this same
                    // instance during the bulk update, so later add, update and delete calls
                    // modify it in place.
                    bulkUpdateGamers = gamers;
                }
                else if (gamers != bulkUpdateGamers)
                {
                    // allow expanding existing ref without having to do update everywhere
                    throw new InvalidOperationException("gamers collection changed, cannot save changes as previous changes lost");
                }
                return true;
            }


            try
            {
                //and only write out non-guest gamers
                gamers.RemoveAll(g => g.IsGuest);

                // FileMode.Create truncates any existing file, so the file holds exactly the list
                // being written and nothing is appended.
                using (FileStream fs = File.Open(GamersCacheFilePath, FileMode.Create))
                {
                    using (BinaryWriter bw = new BinaryWriter(fs, TextEncoding))
                    {
                        // Layout: ushort version, ushort count, then per gamer an int Id,
                        // Gamertag, Email, bool SavePassword and bool SignInAutomatically, then a
                        // ushort length and Code bytes only if SavePassword, then a ushort length
                        // and GamerData bytes. TryReadGamersFromFile reads the fields in exactly
                        // this order, so both must change together.
                        bw.Write((ushort)FileVersion);
                        bw.Write((ushort)gamers.Count);
                        foreach (SignedInGamer gamer in gamers)
                        {
                            bw.Write(gamer.Id);
                            bw.Write(gamer.Gamertag);
                            // BinaryWriter.Write(string) throws on null, so a null email is stored
                            // as an empty string and reads back as empty, not null.
                            bw.Write(gamer.Email ?? string.Empty);
                            bw.Write(gamer.SavePassword);
                            bw.Write(gamer.SignInAutomatically);
                            // The reader uses the same SavePassword flag to decide whether a code
                            // length follows, so the flag must be written before the code.
                            if (gamer.SavePassword)
                            {
                                bw.Write((ushort)gamer.Code.Length);
                                bw.Write(gamer.Code);
                            }
                            // Null GamerData is written as length 0 with no bytes, and the reader
                            // then skips ReadBytes and leaves GamerData unset.
                            int gdLength = 0;
                            if (gamer.GamerData != null)
                            {
                                gdLength = gamer.GamerData.Length;
                            }
                            bw.Write((ushort)gdLength);
                            if (gdLength > 0)
                            {
                                bw.Write(gamer.GamerData);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception is logged and shown to the user, and the method returns false.
                Logger.Log("WriteGamersToFile", e);
                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_GamerCacheWriteFailed, e.Message);
            }
            return false;

        }

        /// <summary>
        /// Migrates the old version of the file if it exists, at startup
        /// </summary>
        static void MigrateAnyOldGamers()
        {
            // Migration runs only when the old file exists and the new one does not; once the new
            // file exists, the old file is ignored even if its deletion failed.
            string oldFilePath = ApplicationData.GetFullPath(OldFileName);
            if (File.Exists(oldFilePath))
            {
                // Has migration happened?
                if (!File.Exists(GamersCacheFilePath))
                {
                    //No. Attempt to migrate from old versions
                    List<SignedInGamer> oldGamers;
                    if (TryReadOldGamersFromFile(out oldGamers))
                    {
                        // Inside a bulk update this write only queues the migrated list as the
                        // pending bulk list, so the old file is kept, as they are not on disk yet.
                        if (WriteGamersToFile(oldGamers) && !isInBulkUpdate)
                        {
                            Logger.Log(LogCategory.Info, "MigrateAnyOldGamers", string.Format("Migrated {0} gamers from {1} to {2}", oldGamers.Count, oldFilePath, GamersCacheFilePath));
                            // Delete the old file to prevent confusion 
                            try
                            {
                                // A failed delete is only logged, because the new file already
                                // exists and later reads will skip migration.
                                File.Delete(oldFilePath);
                            }
                            catch (Exception e)
                            {
                                Logger.Log("MigrateAnyOldGamers", e);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Bulk updates cannot nest: a second Begin before End throws.
        /// </summary>
        internal static void BeginBulkUpdate()
        {
            if (isInBulkUpdate)
                throw new InvalidOperationException("Update already begun, call EndUpdate() to end update");
            isInBulkUpdate = true;
        }
        /// <summary>
        /// Clears the flag before writing so that WriteGamersToFile does the real disk write
        /// instead of recording the list again. It returns true when nothing was written during the
        /// update.
        /// </summary>
        internal static bool EndBulkUpdate()
        {
            if (!isInBulkUpdate)
                throw new InvalidOperationException("Update not begun, call BeginUpdate() first");
            isInBulkUpdate = false;
            if (bulkUpdateGamers != null)
            {
                bool result = WriteGamersToFile(bulkUpdateGamers);
                // Cleared even when the write fails, so the next bulk update starts with no
                // pending list.
                bulkUpdateGamers = null;
                return result;
            }
            return true;
        }

        /// <summary>
        /// Reads the older file layout. This layout has no Id field, so migrated gamers keep
        /// whatever Id a freshly constructed SignedInGamer has.
        /// </summary>
        internal static bool TryReadOldGamersFromFile(out List<SignedInGamer> gamers)
        {
            ushort OldVersionBase = 32767;
            // A bulk update may have begun without any gamers written yet, so the
            // isInBulkUpdate flag can be set while the list is still null. So we double check the null condition
            if (isInBulkUpdate && bulkUpdateGamers != null)
            {
                gamers = bulkUpdateGamers;
                return true;
            }

            try
            {

                string oldFilePath = ApplicationData.GetFullPath(OldFileName);
                if (!File.Exists(oldFilePath))
                {
                    // A missing old file counts as success with an empty list.
                    gamers = new List<SignedInGamer>();
                    return true;
                }
                using (FileStream fs = File.OpenRead(oldFilePath))
                {
                    using (BinaryReader br = new BinaryReader(fs, TextEncoding))
                    {
                        int vers = 0;
                        int gamerCount = 0;
                        int readValue = br.ReadUInt16();
                        // The first ushort is either a version marker or, in unversioned files,
                        // the gamer count. For example, 32768 gives vers 1 and the count comes
                        // from the next ushort, while 3 means no version field, three gamers and
                        // vers 0.
                        if (readValue >= OldVersionBase)
                        {
                            vers = readValue - OldVersionBase;
                            gamerCount = br.ReadUInt16();
                        }
                        else
                        {
                            gamerCount = readValue;
                        }

                        gamers = new List<SignedInGamer>();
                        for (int i = 0; i < gamerCount; ++i)
                        {
                            SignedInGamer gamer = new SignedInGamer();
                            gamer.Gamertag = br.ReadString();
                            // The email field exists only from version 1 on; entries from older
                            // files leave Email unset.
                            if (vers >= 1)
                            {
                                gamer.Email = br.ReadString();
                            }
                            gamer.SavePassword = br.ReadBoolean();
                            gamer.SignInAutomatically = br.ReadBoolean();
                            if (gamer.SavePassword)
                            {
                                ushort codeLength = br.ReadUInt16();
                                gamer.Code = br.ReadBytes(codeLength);
                            }
                            ushort gdLen = br.ReadUInt16();
                            if (gdLen > 0)
                            {
                                gamer.GamerData = br.ReadBytes(gdLen);
                            }
                            gamers.Add(gamer);
                        }
                    }
                }
                return true;

            }
            catch (Exception e)
            {
                Logger.Log("TryReadOldGamersFromFile", e);
                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_GamerCacheReadFailed, e.Message);
            }
            gamers = null;
            return false;
        }

        /// <summary>
        /// Reads the current file for add/update, delete and the caller. Each call first attempts
        /// migration, which is a no-op once the new file exists.
        /// </summary>
        internal static bool TryReadGamersFromFile(out List<SignedInGamer> gamers)
        {
            //Read back any gamers from the disk, migrating old ones if necessary
            MigrateAnyOldGamers();

            // A bulk update may have begun without any gamers written yet, so the
            // isInBulkUpdate flag can be set while the list is still null. So we double check the null condition
            if (isInBulkUpdate && bulkUpdateGamers != null)
            {
                gamers = bulkUpdateGamers;
                return true;
            }

            try
            {
                // A missing file is success with an empty list, so the first add creates the file.
                if (!File.Exists(GamersCacheFilePath))
                {
                    gamers = new List<SignedInGamer>();
                    return true;
                }
                using (FileStream fs = File.OpenRead(GamersCacheFilePath))
                {
                    using (BinaryReader br = new BinaryReader(fs, TextEncoding))
                    {
                        // Read only to move past the version field; the layout that follows is
                        // fixed.
                        ushort version = br.ReadUInt16();
                        int gamerCount = br.ReadUInt16();
                        // The stored count is used both as the list capacity and as the loop
                        // bound.
                        gamers = new List<SignedInGamer>(gamerCount);
                        for (int i = 0; i < gamerCount; ++i)
                        {
                            SignedInGamer gamer = new SignedInGamer();
                            gamer.Id = br.ReadInt32();
                            gamer.Gamertag = br.ReadString();
                            gamer.Email = br.ReadString();
                            gamer.SavePassword = br.ReadBoolean();
                            gamer.SignInAutomatically = br.ReadBoolean();
                            if (gamer.SavePassword)
                            {
                                ushort codeLength = br.ReadUInt16();
                                gamer.Code = br.ReadBytes(codeLength);
                            }
                            ushort gdLen = br.ReadUInt16();
                            if (gdLen > 0)
                            {
                                gamer.GamerData = br.ReadBytes(gdLen);
                            }
                            gamers.Add(gamer);
                        }
                    }
                }
                return true;

            }
            catch (Exception e)
            {
                Logger.Log("TryReadGamersFromFile", e);
                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_GamerCacheReadFailed, e.Message);
            }
            gamers = null;
            return false;

        }
        /// <summary>
        /// Stores a new gamer, or updates an existing one locally if there are any.
        /// </summary>
        /// <param name="gamer">Gamer to store/update</param>
        internal static bool TryAddOrUpdateStoredGamer(SignedInGamer gamer)
        {
            // Matches by Id, so the gamer replaces the stored entry with the same Id or is
            // appended.
            return TryAddOrUpdateStoredGamer(gamer, g => g.Id == gamer.Id);
        }

        /// <summary>
        /// Stores a new gamer, or updates an existing one locally if there are any.
        /// </summary>
        /// <param name="gamer">Gamer to store/update</param>
        /// <param name="predicateToFindGamerOnDisk">Predicate which locates the gamer on disk to update</param>
        internal static bool TryAddOrUpdateStoredGamer(SignedInGamer gamer, Predicate<SignedInGamer> predicateToFindGamerOnDisk)
        {
            if (gamer.IsGuest)
                throw new InvalidOperationException("Guest gamer cannot be persisted");

            List<SignedInGamer> gamers;

            // If the read fails, nothing is written, so a file that cannot be read is left as it
            // is.
            if (TryReadGamersFromFile(out gamers))
            {
                bool found = false;
                for (int i = 0; i < gamers.Count; i++)
                {
                    // Only the first match is replaced, and it is replaced by the given object as
                    // a whole, not merged field by field.
                    if (predicateToFindGamerOnDisk(gamers[i]))
                    {
                        gamers[i] = gamer;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    gamers.Add(gamer);
                }

                // During a bulk update, gamers is the pending bulk list, so this call only records
                // it.
                return WriteGamersToFile(gamers);
            }
            return false;
        }

        internal static bool TryDeleteStoredGamer(int gamerId)
        {
            // Guest ids are negative under Guide.GetIsGuestGamerId, and id 0 is also rejected, so
            // neither reaches the file.
            if (Guide.GetIsGuestGamerId(gamerId) || gamerId == 0)
                return false;

            List<SignedInGamer> gamers;
            if (TryReadGamersFromFile(out gamers))
            {
                for (int i = 0; i < gamers.Count; i++)
                {
                    if (gamers[i].Id == gamerId)
                    {
                        // Only the first entry with this id is removed before the list is
                        // rewritten.
                        gamers.RemoveAt(i);
                        return WriteGamersToFile(gamers);
                    }
                }
                // Reaching this point means no entry had the id, so the user is warned and false
                // is returned.
                string message = String.Format(Strings.GuideMessage_DeleteGamerFailedMsg, gamerId.ToString());
                Logger.Log(LogCategory.Warning, "TryDeleteStoredGamer", message);
                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_DeleteGamerFailed, message);
            }
            return false;
        }
    }
}
