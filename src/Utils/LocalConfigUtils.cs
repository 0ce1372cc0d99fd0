/*
 * Keeps one configuration record, named "Local", holding a list of excluded COM names in a LiteDB
 * file called config.db. The static constructor fixes the file path once per process. Each
 * accessor then opens the database for that call only, looks the record up by ConfigName, and
 * inserts it when absent, so whichever method runs first creates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LiteDB;
 

namespace Evmevik.Application.UploadBadgeOffline.Utils;

public class LocalConfigUtils
{
    private static readonly string DbPath;

    static LocalConfigUtils()
    {
        var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        var configDir  = Path.Combine(Environment.CurrentDirectory, "files");
        // With a base directory such as C:\app\next the database goes to C:\app\files instead of
        // under the current working directory; if "next" has no parent, the working-directory path
        // is kept.
        if (currentDir.Name == "next")
        {
            if (currentDir.Parent != null) configDir = Path.Combine(currentDir.Parent.FullName, "files");
        }

        if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
        DbPath = Path.Combine(configDir, "config.db");
    }

    public static List<string> GetExcludeCOMNames()
    {
        // Shared mode lets more than one process open config.db; the database is disposed at the
        // end of every call.
        var connectionString = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };
        using (var db = new LiteDatabase(connectionString))
        {
            var col    = db.GetCollection<ConfigModel>(ConfigModel.TableName);
            var result = col.FindOne(t => t.ConfigName == "Local");
            if (result != null) return result.ExcludeCOMNames;
            var configModel = new ConfigModel
            {
                ConfigName       = "Local",
                ExcludeCOMNames = new List<string>()
            };
            // The unique index on ConfigName makes a second "Local" insert fail instead of
            // creating a duplicate record.
            col.EnsureIndex(x => x.ConfigName, true);
            col.Insert(configModel);
            return configModel.ExcludeCOMNames;
        }
    }

    public static List<string> SetExcludeCOMNames(string comNames)
    {
        var connectionString = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };
        using (var db = new LiteDatabase(connectionString))
        {
            // Entries are neither trimmed nor filtered: "COM3, COM4" gives "COM3" and " COM4", and
            // an empty string gives one empty entry.
            var coms = comNames.Split(',').ToList();
            var col    = db.GetCollection<ConfigModel>(ConfigModel.TableName);
            var result = col.FindOne(t => t.ConfigName == "Local");
            if (result == null)
            {
                var configModel = new ConfigModel
                {
                    ConfigName       = "Local",
                    ExcludeCOMNames = coms
                };
                col.EnsureIndex(x => x.ConfigName, true);
                col.Insert(configModel);
            }
            else
            {
                result.ExcludeCOMNames = coms;
                col.Update(result);
            }

            return coms;
        }
    }
}

public class ConfigModel
{
    public const string TableName = "localConfigs";

    public List<string> ExcludeCOMNames { get; set; }

    public int Id { get; set; }

    public string ConfigName { get; set; }
}
