/*
 * Persists licence state as encrypted values kept in two places at once: a GenericAttribute row in
 * the shop database and a file under the app data root. That state is the trial start, the
 * activation key and code, the validity window, the grace start, the last ping, a kill marker and
 * an auto-activation flag. Each public member maps to a short key suffix and goes through shared
 * read, write and clear helpers, which touch the database first and the file second. Every
 * single-store operation catches its own errors, so callers get null or false instead of an
 * exception, and one failing store leaves the other in use. Date reads reconcile the two copies
 * and rewrite one that is missing.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QUALARA.Licensing.Storage;
using Smartstore;
using Smartstore.Core.Common;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Engine;
using Smartstore.IO;

namespace QUALARA.EasyCreator.Services.Licensing;

public class SmartstoreLicenseStateStore : ILicenseStateStore
{
    /// <summary>
    /// Together with FullDbKey, this selects the rows this class owns; they are global rows with
    /// EntityId and StoreId both 0.
    /// </summary>
    private const string DbKeyGroup = "Smartstore.Core.Data";

    /// <summary>
    /// Key suffixes are appended to both the DB key and the file name, so renaming one leaves
    /// values already stored under the old suffix unread.
    /// </summary>
    private const string KeyTrialStart = "Idx";

    private const string KeyKill = "Ctl";

    private const string KeyLicenseKey = "Idy";

    private const string KeyActivationCode = "Idz";

    private const string KeyValidFrom = "Idt";

    private const string KeyValidUntil = "Idw";

    private const string KeyGraceStart = "Idv";

    private const string KeyLastPing = "Idu";

    private const string KeyAutoSuppress = "Ids";

    /// <summary>
    /// Embedded in both DB keys and file names, so instances built with different module names keep
    /// separate state.
    /// </summary>
    private readonly string _moduleName;
    private readonly IDbContextFactory<SmartDbContext> _dbContextFactory;
    private readonly IEncryptor _encryptor;
    private readonly IApplicationContext _appContext;

    public SmartstoreLicenseStateStore(
        string moduleName,
        IDbContextFactory<SmartDbContext> dbContextFactory,
        IEncryptor encryptor,
        IApplicationContext appContext)
    {
        _moduleName = moduleName;
        _dbContextFactory = dbContextFactory;
        _encryptor = encryptor;
        _appContext = appContext;
    }

    public Task<DateTime?> ReadTrialStartUtcAsync(CancellationToken ct = default)
        => ReadDateAsync(KeyTrialStart, ct);

    public Task WriteTrialStartUtcAsync(DateTime utc, CancellationToken ct = default)
        => WriteDateAsync(KeyTrialStart, utc, ct);

    public Task<string> ReadLicenseKeyAsync(CancellationToken ct = default)
        => ReadStringAsync(KeyLicenseKey, ct);

    public Task<string> ReadActivationCodeAsync(CancellationToken ct = default)
        => ReadStringAsync(KeyActivationCode, ct);

    public Task<DateTime?> ReadValidFromUtcAsync(CancellationToken ct = default)
        => ReadDateAsync(KeyValidFrom, ct);

    public Task<DateTime?> ReadValidUntilUtcAsync(CancellationToken ct = default)
        => ReadDateAsync(KeyValidUntil, ct);

    /// <summary>
    /// Writes the four activation values one after another and then drops any grace-period start;
    /// each step swallows its own errors, so the set is not updated as one unit.
    /// </summary>
    public async Task WriteActivationAsync(
        string licenseKey,
        string activationCode,
        DateTime validFromUtc,
        DateTime validUntilUtc,
        CancellationToken ct = default)
    {
        await WriteStringAsync(KeyLicenseKey, licenseKey, ct);
        await WriteStringAsync(KeyActivationCode, activationCode, ct);
        await WriteDateAsync(KeyValidFrom, validFromUtc, ct);
        await WriteDateAsync(KeyValidUntil, validUntilUtc, ct);
        await ClearKeyAsync(KeyGraceStart, ct);
    }

    /// <summary>
    /// Removes only the activation values and the grace start; trial start, kill marker, last ping
    /// and the auto-activation flag survive.
    /// </summary>
    public async Task ClearActivationAsync(CancellationToken ct = default)
    {
        await ClearKeyAsync(KeyLicenseKey, ct);
        await ClearKeyAsync(KeyActivationCode, ct);
        await ClearKeyAsync(KeyValidFrom, ct);
        await ClearKeyAsync(KeyValidUntil, ct);
        await ClearKeyAsync(KeyGraceStart, ct);
    }

    public Task<DateTime?> ReadGracePeriodStartUtcAsync(CancellationToken ct = default)
        => ReadDateAsync(KeyGraceStart, ct);

    public Task WriteGracePeriodStartUtcAsync(DateTime utc, CancellationToken ct = default)
        => WriteDateAsync(KeyGraceStart, utc, ct);

    public async Task<(bool Killed, string Reason, DateTime? Until)> ReadPersistentKillAsync(
        CancellationToken ct = default)
    {
        const string prefix = "KILLED|";
        var raw = await ReadStringAsync(KeyKill, ct);
        // Anything not starting with the exact, case-sensitive prefix reads as not killed.
        if (string.IsNullOrEmpty(raw) || !raw.StartsWith(prefix, StringComparison.Ordinal))
        {
            return (false, null, null);
        }

        // Wire format: KILLED|<date-or-empty>|<reason>. A missing or malformed
        // date part yields no date.
        var parts = raw.Split('|');
        DateTime? until = null;
        if (parts.Length > 1 && DateTime.TryParse(
                parts[1], null, DateTimeStyles.RoundtripKind, out var parsed))
        {
            until = parsed;
        }

        // Example: "KILLED||" splits into three parts and gives no date and an empty reason, while
        // "KILLED|x" gives no date and the default reason.
        var reason = parts.Length > 2 ? parts[2] : "remote kill";
        return (true, reason, until);
    }

    public async Task WritePersistentKillAsync(string reason, DateTime whenUtc, CancellationToken ct = default)
    {
        // Uses the round-trip "O" format so the reader can parse it back with RoundtripKind; a
        // null reason stores the same default that the reader falls back to.
        var payload = $"KILLED|{whenUtc:O}|{reason ?? "remote kill"}";
        await WriteStringAsync(KeyKill, payload, ct);
    }

    public Task ClearPersistentKillAsync(CancellationToken ct = default)
        => ClearKeyAsync(KeyKill, ct);

    public Task<DateTime?> ReadLastSuccessfulPingUtcAsync(CancellationToken ct = default)
        => ReadDateAsync(KeyLastPing, ct);

    public Task WriteLastSuccessfulPingUtcAsync(DateTime utc, CancellationToken ct = default)
        => WriteDateAsync(KeyLastPing, utc, ct);

    public async Task<bool> ReadAutoActivationSuppressedAsync(CancellationToken ct = default)
    {
        var raw = await ReadStringAsync(KeyAutoSuppress, ct);
        // Only the exact string "1" means suppressed; a missing key or any other value reads as
        // false.
        return string.Equals(raw, "1", StringComparison.Ordinal);
    }

    public Task WriteAutoActivationSuppressedAsync(bool suppressed, CancellationToken ct = default)
    {
        // Turning suppression off deletes the key in both stores instead of writing a different
        // value.
        return suppressed
            ? WriteStringAsync(KeyAutoSuppress, "1", ct)
            : ClearKeyAsync(KeyAutoSuppress, ct);
    }

    /// <summary>
    /// Example: module name A.B and suffix Idx give SchemaVersion.A.B.Idx.
    /// </summary>
    private string FullDbKey(string suffix)
        => $"SchemaVersion.{_moduleName}.{suffix}";

    /// <summary>
    /// Example: module name A.B and suffix Idx give .qualara.a_b.idx, a dot-prefixed name under
    /// AppDataRoot.
    /// </summary>
    private string FullFileName(string suffix)
        => $".qualara.{_moduleName.Replace('.', '_').ToLowerInvariant()}.{suffix.ToLowerInvariant()}";

    private async Task<string> ReadStringAsync(string suffix, CancellationToken ct)
    {
        var db = await ReadStringFromDbAsync(suffix, ct);
        var file = ReadStringFromFile(suffix);
        // When both copies are present and differ, the database value wins; otherwise whichever
        // one is non-null is used. Unlike ReadDateAsync, a missing copy is not rewritten here.
        if (!string.IsNullOrEmpty(db) && !string.IsNullOrEmpty(file) && db != file)
        {
            return db;
        }

        return db ?? file;
    }

    private async Task WriteStringAsync(string suffix, string value, CancellationToken ct)
    {
        // Database first, file second; each helper swallows its own errors, so the value can end
        // up in only one store.
        await WriteStringToDbAsync(suffix, value, ct);
        WriteStringToFile(suffix, value);
    }

    private async Task ClearKeyAsync(string suffix, CancellationToken ct)
    {
        await DeleteFromDbAsync(suffix, ct);
        DeleteFromFile(suffix);
    }

    private async Task<DateTime?> ReadDateAsync(string suffix, CancellationToken ct)
    {
        var dbRaw = await ReadStringFromDbAsync(suffix, ct);
        var fileRaw = ReadStringFromFile(suffix);
        var db = TryParseDate(dbRaw);
        var file = TryParseDate(fileRaw);

        // If both stores hold a date, pick the earlier one.
        if (db.HasValue && file.HasValue)
        {
            // Neither copy is rewritten in this case, so the two can stay out of step; on a tie
            // the file value is returned.
            return db.Value < file.Value ? db : file;
        }

        if (db.HasValue)
        {
            // Heal the missing file copy.
            WriteStringToFile(suffix, db.Value.ToString("O"));
            return db;
        }

        if (file.HasValue)
        {
            // Heal the missing DB row.
            await WriteStringToDbAsync(suffix, file.Value.ToString("O"), ct);
            return file;
        }

        return null;
    }

    private async Task WriteDateAsync(string suffix, DateTime utc, CancellationToken ct)
    {
        // The round-trip "O" format keeps the DateTime Kind, which TryParseDate restores through
        // RoundtripKind.
        var stamp = utc.ToString("O");
        await WriteStringToDbAsync(suffix, stamp, ct);
        WriteStringToFile(suffix, stamp);
    }

    private async Task<string> ReadStringFromDbAsync(string suffix, CancellationToken ct)
    {
        try
        {
            // A fresh context per call keeps these writes apart from any other context's tracked
            // changes; it is disposed when the method ends.
            await using var db = _dbContextFactory.CreateDbContext();
            var key = FullDbKey(suffix);
            // The four-column filter is repeated verbatim in the write and delete helpers so that
            // all three address the same single row.
            var row = await db.GenericAttributes
                .FirstOrDefaultAsync(
                    x => x.KeyGroup == DbKeyGroup && x.Key == key && x.EntityId == 0 && x.StoreId == 0,
                    ct);

            // An empty stored value counts as no row, so DecryptText is not called on it.
            if (row == null || string.IsNullOrEmpty(row.Value))
            {
                return null;
            }

            return _encryptor.DecryptText(row.Value);
        }
        catch
        {
            // Fail-open: never let a state-store read error crash the licence flow.
            return null;
        }
    }

    private async Task WriteStringToDbAsync(string suffix, string value, CancellationToken ct)
    {
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // A null value is encrypted as an empty string instead of being skipped.
            var encrypted = _encryptor.EncryptText(value ?? string.Empty);
            var key = FullDbKey(suffix);
            var row = await db.GenericAttributes
                .FirstOrDefaultAsync(
                    x => x.KeyGroup == DbKeyGroup && x.Key == key && x.EntityId == 0 && x.StoreId == 0,
                    ct);

            // Upsert: the row is added on first write and overwritten in place afterwards, and one
            // SaveChangesAsync commits either case.
            if (row == null)
            {
                db.GenericAttributes.Add(new GenericAttribute
                {
                    KeyGroup = DbKeyGroup,
                    Key = key,
                    EntityId = 0,
                    StoreId = 0,
                    Value = encrypted
                });
            }
            else
            {
                row.Value = encrypted;
            }

            await db.SaveChangesAsync(ct);
        }
        catch
        {
            // Mirror state: the file copy still works, so swallow the failure.
        }
    }

    private async Task DeleteFromDbAsync(string suffix, CancellationToken ct)
    {
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var key = FullDbKey(suffix);
            var row = await db.GenericAttributes
                .FirstOrDefaultAsync(
                    x => x.KeyGroup == DbKeyGroup && x.Key == key && x.EntityId == 0 && x.StoreId == 0,
                    ct);

            if (row != null)
            {
                // Saves only when a row was found; deleting an absent key does nothing.
                db.GenericAttributes.Remove(row);
                await db.SaveChangesAsync(ct);
            }
        }
        catch
        {
        }
    }

    private string ReadStringFromFile(string suffix)
    {
        try
        {
            var fs = _appContext.AppDataRoot;
            var name = FullFileName(suffix);
            if (!fs.FileExists(name))
            {
                return null;
            }

            var encoded = fs.ReadAllText(name, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return null;
            }

            // File format: Base64(UTF-8(encrypted-by-IEncryptor)).
            var encryptedBytes = Convert.FromBase64String(encoded.Trim());
            var encryptedString = Encoding.UTF8.GetString(encryptedBytes);
            return _encryptor.DecryptText(encryptedString);
        }
        catch
        {
            return null;
        }
    }

    private void WriteStringToFile(string suffix, string value)
    {
        try
        {
            // The reverse of ReadStringFromFile: encrypt, take UTF-8 bytes, Base64-encode, then
            // replace the whole file.
            var encrypted = _encryptor.EncryptText(value ?? string.Empty);
            var encryptedBytes = Encoding.UTF8.GetBytes(encrypted);
            var encoded = Convert.ToBase64String(encryptedBytes);
            _appContext.AppDataRoot.WriteAllText(FullFileName(suffix), encoded, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private void DeleteFromFile(string suffix)
    {
        try
        {
            var fs = _appContext.AppDataRoot;
            var name = FullFileName(suffix);
            if (fs.FileExists(name))
            {
                // Existence is checked first, and the result of TryDeleteFile is not inspected.
                fs.TryDeleteFile(name);
            }
        }
        catch
        {
        }
    }

    private static DateTime? TryParseDate(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // A null provider parses with the current culture; values written by this class are ISO
        // round-trip stamps.
        return DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var value) ? value : null;
    }
}
