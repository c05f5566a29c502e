/*
 * Serves the admin pages for the EasyCreator plugin: plugin settings, social channel accounts with
 * encrypted credentials, and license activation, removal and public key retrieval. A GET to
 * Configure may fetch a missing license public key and redirect to itself, then sends a license
 * heartbeat. A POST to Configure saves the settings, creates the scheduled posting task if needed,
 * and redirects with justSaved=1 so the next GET skips both steps. Account actions convert between
 * SocialAccountModel and SocialChannelAccount through MapToEntity and ReadCreds, which store
 * credentials as an encrypted JSON string dictionary. Both public key paths save the key as
 * LicensePublicKeyOverride and invalidate the license service cache.
 */
using QUALARA.EasyCreator.Configuration;
using QUALARA.EasyCreator.Domain;
using QUALARA.EasyCreator.Models;
using QUALARA.Licensing;
using Microsoft.AspNetCore.Mvc;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Scheduling;
using Smartstore.Web.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace QUALARA.EasyCreator.Controllers
{
    /// <summary>
    /// The action defaults to configure and id is optional, so a path ending in
    /// crseasycreator/socialaccountedit/5 reaches SocialAccountEdit with id 5.
    /// </summary>
    [Route("[area]/crseasycreator/{action=configure}/{id?}")]
    public class EasyCreatorAdminController : AdminController
    {
        /// <summary>
        /// This assembly-qualified name is both the lookup key and the Type of the inserted task,
        /// so both uses must stay identical or every save inserts another task.
        /// </summary>
        private const string SocialTaskType = "QUALARA.EasyCreator.Tasks.SocialPostingTask, QUALARA.EasyCreator";

        private readonly IQualaraLicenseService _licenseService;
        private readonly SmartDbContext _db;
        private readonly IEncryptor _encryptor;
        private readonly ITaskStore _taskStore;
        private readonly ISettingFactory _settingFactory;

        public EasyCreatorAdminController(
            IQualaraLicenseService licenseService,
            SmartDbContext db,
            IEncryptor encryptor,
            ITaskStore taskStore,
            ISettingFactory settingFactory)
        {
            _licenseService = licenseService;
            _db = db;
            _encryptor = encryptor;
            _taskStore = taskStore;
            _settingFactory = settingFactory;
        }

        /// <summary>
        /// justSaved=1 only arrives through the redirect from the POST overload.
        /// </summary>
        public async Task<IActionResult> Configure([FromQuery] int justSaved = 0)
        {
            var settings = await _settingFactory.LoadSettingsAsync<EasyCreatorSettings>();
            var isJustSaved = justSaved == 1;

            // The auto-fetch runs only when neither the settings override nor the module option
            // holds a key. On success the redirect has no justSaved, so the reloaded page finds
            // the key, skips the fetch and sends the heartbeat.
            if (!isJustSaved && string.IsNullOrWhiteSpace(settings.LicensePublicKeyOverride) && string.IsNullOrWhiteSpace(Module.LicenseOptions.PublicKey))
            {
                if (await TryAutoFetchPublicKeyAsync(settings))
                {
                    return RedirectToAction("Configure");
                }
            }

            if (!isJustSaved)
            {
                // The heartbeat is skipped on the post-save reload, so saving does not add a
                // license server call.
                await _licenseService.TriggerHeartbeatAsync();
            }

            ViewBag.LicenseStatus = await _licenseService.GetStatusAsync();
            // Id breaks ties between accounts with the same DisplayOrder, which keeps the list
            // order stable.
            ViewBag.SocialAccounts = await _db.QualaraEasyCreatorSocialAccounts()
                .OrderBy(a => a.DisplayOrder).ThenBy(a => a.Id).ToListAsync();
            return View(settings);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(EasyCreatorSettings settings, string formValue)
        {
            // Aktivierungs-Zeitstempel beim ersten erfolgreichen Einschalten setzen.
            if (settings.SocialPostingEnabled)
            {
                // The timestamp is set only while the bound value is null. Turning posting off
                // later does not clear it.
                if (settings.SocialPostingActivatedOnUtc == null)
                {
                    settings.SocialPostingActivatedOnUtc = DateTime.UtcNow;
                }
            }

            await _settingFactory.SaveSettingsAsync(settings);

            // Wenn Auto-Posting eingeschaltet ist, den Background-Task automatisch anlegen (sonst kommt er nie in die Queue).
            if (settings.SocialPostingEnabled)
            {
                // A task is only ever created here. Disabling posting neither removes nor disables
                // an existing task.
                await EnsureSocialTaskAsync();
            }
            NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
            return RedirectToAction("Configure", new { justSaved = 1 });
        }

        /// <summary>
        /// Exceptions are swallowed, so a failure in the task store never stops the settings save
        /// that came before.
        /// </summary>
        private async Task EnsureSocialTaskAsync()
        {
            try
            {
                var exists = await _taskStore.GetTaskByTypeAsync(SocialTaskType) != null;
                if (!exists)
                {
                    // The cron fields are minute 0, hour 5, every day. StopOnError false keeps the
                    // task scheduled after a failed run.
                    await _taskStore.InsertTaskAsync(new TaskDescriptor
                    {
                        Name = "EasyCreator.SocialPostingTask",
                        CronExpression = "0 5 * * *", // 05:00 täglich
                        Type = SocialTaskType,
                        Enabled = true,
                        StopOnError = false,
                        IsHidden = false
                    });
                }
            }
            catch
            {
                // Task-Anlage ist best-effort; der Admin kann ihn notfalls manuell erstellen.
            }
        }

        // ===== Social-Kanäle =====
        public async Task<IActionResult> SocialAccountCreate()
        {
            // Nothing is awaited here. This line only satisfies the async signature.
            await Task.CompletedTask;
            return View("SocialAccountEdit", new SocialAccountModel());
        }

        [HttpPost]
        public async Task<IActionResult> SocialAccountCreate(SocialAccountModel model)
        {
            // An invalid post re-renders the form with the entered values and writes nothing.
            if (!ModelState.IsValid)
            {
                return View("SocialAccountEdit", model);
            }

            // CreatedOnUtc is set only on creation. Passing null credentials makes MapToEntity
            // start from an empty dictionary.
            var entity = new SocialChannelAccount { CreatedOnUtc = DateTime.UtcNow };
            MapToEntity(model, entity, null);
            _db.QualaraEasyCreatorSocialAccounts().Add(entity);
            await _db.SaveChangesAsync();

            NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
            return RedirectToAction("Configure");
        }

        public async Task<IActionResult> SocialAccountEdit(int id)
        {
            var entity = await _db.QualaraEasyCreatorSocialAccounts().FindByIdAsync(id);
            if (entity == null)
            {
                return RedirectToAction("Configure");
            }

            // Only the user, platform and URL entries are put back into the form. The API key and
            // secret stay out of the model, and HasCredentialsStored only tells the view that
            // something is saved.
            var creds = ReadCreds(entity.CredentialsEncrypted);
            var model = new SocialAccountModel
            {
                Id = entity.Id,
                Provider = entity.Provider,
                Channel = entity.Channel,
                DisplayName = entity.DisplayName,
                Enabled = entity.Enabled,
                StoreId = entity.StoreId,
                DisplayOrder = entity.DisplayOrder,
                MessageTemplate = entity.MessageTemplate,
                UserProfile = creds.TryGetValue("user", out var u) ? u : null,
                Platform = creds.TryGetValue("platform", out var pf) ? pf : null,
                WebhookUrl = creds.TryGetValue("url", out var w) ? w : null,
                HasCredentialsStored = !string.IsNullOrEmpty(entity.CredentialsEncrypted)
            };
            return View("SocialAccountEdit", model);
        }

        [HttpPost]
        public async Task<IActionResult> SocialAccountEdit(SocialAccountModel model)
        {
            var entity = await _db.QualaraEasyCreatorSocialAccounts().FindByIdAsync(model.Id);
            if (entity == null)
            {
                return RedirectToAction("Configure");
            }

            if (!ModelState.IsValid)
            {
                // The flag is recomputed from the stored entity rather than taken from the posted
                // form.
                model.HasCredentialsStored = !string.IsNullOrEmpty(entity.CredentialsEncrypted);
                return View("SocialAccountEdit", model);
            }

            // Passing the decrypted stored credentials lets blank API key or secret fields keep
            // their saved values.
            MapToEntity(model, entity, ReadCreds(entity.CredentialsEncrypted));
            await _db.SaveChangesAsync();

            NotifySuccess(T("Admin.Common.DataSuccessfullySaved"), true);
            return RedirectToAction("Configure");
        }

        [HttpPost]
        public async Task<IActionResult> SocialAccountDelete(int id)
        {
            var entity = await _db.QualaraEasyCreatorSocialAccounts().FindByIdAsync(id);
            if (entity != null)
            {
                _db.QualaraEasyCreatorSocialAccounts().Remove(entity);
                await _db.SaveChangesAsync();
            }
            // A missing id still reports success, so deleting an account that is already gone
            // looks like a normal delete.
            return Json(new { success = true });
        }

        [HttpPost]
        public async Task<IActionResult> SocialAccountToggle(int id)
        {
            var entity = await _db.QualaraEasyCreatorSocialAccounts().FindByIdAsync(id);
            if (entity == null)
            {
                return Json(new { success = false });
            }

            // The response returns the new state, so the caller can update its display without
            // reloading.
            entity.Enabled = !entity.Enabled;
            entity.UpdatedOnUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            return Json(new { success = true, enabled = entity.Enabled });
        }

        private void MapToEntity(SocialAccountModel model, SocialChannelAccount entity, Dictionary<string, string> existingCreds)
        {
            // An empty provider becomes "webhook" and an empty channel becomes "other".
            entity.Provider = model.Provider.NullEmpty() ?? "webhook";
            entity.Channel = model.Channel.NullEmpty() ?? "other";
            entity.DisplayName = model.DisplayName;
            entity.Enabled = model.Enabled;
            entity.StoreId = model.StoreId;
            entity.DisplayOrder = model.DisplayOrder;
            entity.MessageTemplate = model.MessageTemplate;
            entity.UpdatedOnUtc = DateTime.UtcNow;

            // The existing dictionary is changed in place. Entries written by another provider
            // stay in it when the provider changes.
            var creds = existingCreds ?? new Dictionary<string, string>();
            // Only "uploadpost" gets this branch. Every other provider value is handled as a
            // webhook.
            if (entity.Provider == "uploadpost")
            {
                // A null profile keeps the stored user, while an empty string overwrites it with
                // an empty value.
                if (model.UserProfile != null) creds["user"] = model.UserProfile.Trim();
                // Unlike the user entry, a blank platform removes the stored platform entry.
                if (model.Platform.HasValue()) creds["platform"] = model.Platform.Trim(); else creds.Remove("platform");
                // Leer = beim bestehenden Key bleiben
                if (model.ApiKey.HasValue()) creds["apiKey"] = model.ApiKey.Trim();
            }
            else
            {
                // A null URL keeps the stored one. A blank secret is ignored, so it can be
                // replaced but never cleared here.
                if (model.WebhookUrl != null) creds["url"] = model.WebhookUrl.Trim();
                if (model.WebhookSecret.HasValue()) creds["secret"] = model.WebhookSecret.Trim();
            }
            // The whole dictionary is serialized and encrypted again on every save, including the
            // entries that did not change.
            entity.CredentialsEncrypted = _encryptor.EncryptText(JsonSerializer.Serialize(creds));
        }

        /// <summary>
        /// Empty input, a decryption failure or JSON that does not parse all yield an empty
        /// dictionary. A later save then writes only the newly entered values.
        /// </summary>
        private Dictionary<string, string> ReadCreds(string encrypted)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(encrypted))
            {
                return result;
            }
            try
            {
                // A JSON literal null deserializes to null, which is replaced by an empty
                // dictionary.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(_encryptor.DecryptText(encrypted)) ?? new();
            }
            catch
            {
                return result;
            }
        }

        [HttpPost]
        public async Task<IActionResult> ActivateLicense(string licenseKey)
        {
            // A blank key is rejected before any call to the license service.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return Json(new { success = false, message = "Bitte einen Lizenz-Key eingeben." });
            }

            try
            {
                var result = await _licenseService.ActivateAsync(licenseKey.Trim());

                if (!result.Success)
                {
                    return Json(new { success = false, message = result.Error });
                }

                // validUntil is a yyyy-MM-dd date string, or null when the result has no expiry.
                return Json(new { success = true, validUntil = result.ValidUntilUtc?.ToString("yyyy-MM-dd") });
            }
            catch (Exception ex)
            {
                // Exceptions are returned as JSON messages, so the caller always gets a response
                // object.
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> RemoveLicense()
        {
            try
            {
                await _licenseService.RemoveLicenseAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// The server URL comes only from the injected options. TryAutoFetchPublicKeyAsync checks
        /// the settings override first.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> FetchPublicKey([FromServices] QualaraLicenseOptions options, [FromServices] ISettingFactory settingFactory)
        {
            try
            {
                // Trimming the trailing slash keeps the path join single-slashed: "server/"
                // becomes "server" before "/crslicense/publickey" is appended.
                var licenseServerUrl = (options.LicenseServerUrl ?? string.Empty).Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(licenseServerUrl))
                {
                    return Json(new { success = false, message = "LicenseServerUrl ist leer." });
                }

                var url = licenseServerUrl + "/crslicense/publickey";
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var resp = await http.GetAsync(url);
                // The body is read before the status check, even though the error message reports
                // only the status code.
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    return Json(new { success = false, message = $"HTTP {(int)resp.StatusCode} von {url}" });
                }

                JsonDocument doc;
                // Parsing gets its own try block so a non-JSON body returns a specific message
                // instead of the generic catch.
                try
                {
                    doc = JsonDocument.Parse(body);
                }
                catch (JsonException jex)
                {
                    return Json(new { success = false, message = $"Keine JSON-Antwort von {url}: {jex.Message}" });
                }

                using (doc)
                {
                    if (!doc.RootElement.TryGetProperty("publicKey", out var pkEl))
                    {
                        return Json(new { success = false, message = $"Antwort von {url} ohne 'publicKey'." });
                    }
                    var pubKey = pkEl.GetString();
                    if (string.IsNullOrWhiteSpace(pubKey))
                    {
                        return Json(new { success = false, message = "Server lieferte einen leeren publicKey." });
                    }

                    // The settings are loaded fresh, so only LicensePublicKeyOverride changes and
                    // all other stored values stay as saved.
                    var settings = await settingFactory.LoadSettingsAsync<EasyCreatorSettings>();
                    settings.LicensePublicKeyOverride = pubKey;
                    await settingFactory.SaveSettingsAsync(settings);
                    // Invalidating the cache makes the license service use the new key instead of
                    // a cached state.
                    _licenseService.InvalidateCache();

                    return Json(new { success = true, preview = pubKey });
                }
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// This is the silent counterpart of FetchPublicKey, with a shorter timeout. Every failure,
        /// including an exception, returns false, so Configure simply renders without a key.
        /// </summary>
        private async Task<bool> TryAutoFetchPublicKeyAsync(EasyCreatorSettings settings)
        {
            try
            {
                // The settings override wins over the module option. With neither set, nothing is
                // requested.
                var licenseServerUrl = (settings?.LicenseServerUrlOverride ?? Module.LicenseOptions.LicenseServerUrl ?? string.Empty).Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(licenseServerUrl))
                {
                    return false;
                }

                var url = licenseServerUrl + "/crslicense/publickey";
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode)
                {
                    return false;
                }

                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("publicKey", out var pkEl))
                {
                    return false;
                }

                var pubKey = pkEl.GetString();
                if (string.IsNullOrWhiteSpace(pubKey))
                {
                    return false;
                }

                // The passed settings are only read for the URL. The key is written to a freshly
                // loaded instance resolved from the request services.
                var factory = HttpContext.RequestServices.GetRequiredService<ISettingFactory>();
                var freshSettings = await factory.LoadSettingsAsync<EasyCreatorSettings>();
                freshSettings.LicensePublicKeyOverride = pubKey;
                await factory.SaveSettingsAsync(freshSettings);
                _licenseService.InvalidateCache();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
