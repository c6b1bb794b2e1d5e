// Stand-in for the outside library ServiceLib: its SQLite database.
using ServiceLib.Common;
using ServiceLib.Models.Entities;
using SQLite;

namespace ServiceLib.Helper;

/// <summary>The database of servers, subscriptions and measurements under the config folder.</summary>
public sealed class SQLiteHelper
{
    private static readonly Lazy<SQLiteHelper> _instance = new(() => new SQLiteHelper());
    public static SQLiteHelper Instance => _instance.Value;

    private readonly SQLiteAsyncConnection _db;

    private SQLiteHelper()
    {
        var sync = new SQLiteConnection(Utils.GetConfigPath("guiNDB.db"));
        sync.CreateTable<ProfileItem>();
        sync.CreateTable<SubItem>();
        sync.CreateTable<ProfileExItem>();
        sync.Close();
        _db = new SQLiteAsyncConnection(Utils.GetConfigPath("guiNDB.db"));
    }

    public AsyncTableQuery<T> TableAsync<T>() where T : new() => _db.Table<T>();

    public Task<int> InsertAllAsync(System.Collections.IEnumerable models) => _db.InsertAllAsync(models);

    public Task<int> ReplaceAsync(object model) => _db.InsertOrReplaceAsync(model);

    public Task<int> UpdateAllAsync(System.Collections.IEnumerable models) => _db.UpdateAllAsync(models);

    public Task<int> DeleteAsync(object model) => _db.DeleteAsync(model);

    public Task<int> ExecuteAsync(string sql, params object[] args) => _db.ExecuteAsync(sql, args);
}
