/*
 * Edit form for one social account, with display labels taken from resource keys under the
 * Plugins.QUALARA.EasyCreator.Social. prefix that the class attribute sets. Each name starting
 * with * is resolved against that prefix. Without other input, a new account uses the webhook
 * provider and the other channel, and is enabled.
 */
using System.ComponentModel.DataAnnotations;
using Smartstore.Web.Modelling;

namespace QUALARA.EasyCreator.Models
{
    [LocalizedDisplay("Plugins.QUALARA.EasyCreator.Social.")]
    public class SocialAccountModel : EntityModelBase
    {
        /// <summary>Required like the entity's column, so a blank name shows the form again.</summary>
        [Required]
        [LocalizedDisplay("*DisplayName")]
        public string DisplayName { get; set; }

        [LocalizedDisplay("*StoreId")]
        public int StoreId { get; set; }

        [LocalizedDisplay("*DisplayOrder")]
        public int DisplayOrder { get; set; }

        [LocalizedDisplay("*MessageTemplate")]
        public string MessageTemplate { get; set; }

        /// <summary>
        /// ApiKey and WebhookSecret are plain strings on the model, with no attributes beyond their
        /// labels.
        /// </summary>
        [LocalizedDisplay("*ApiKey")]
        public string ApiKey { get; set; }

        /// <summary>
        /// Flag kept apart from ApiKey and WebhookSecret, with no display label, so whether
        /// credentials exist can be carried without filling those fields.
        /// </summary>
        public bool HasCredentialsStored { get; set; }

        [LocalizedDisplay("*UserProfile")]
        public string UserProfile { get; set; }
        [LocalizedDisplay("*Platform")]
        public string Platform { get; set; }

        // Webhook-Provider
        [LocalizedDisplay("*WebhookUrl")]
        public string WebhookUrl { get; set; }
        [LocalizedDisplay("*WebhookSecret")]
        public string WebhookSecret { get; set; }

        /// <summary>
        /// Provider and Channel start as webhook and other, and Enabled starts true, so only
        /// DisplayName must be entered for a valid new account.
        /// </summary>
        [LocalizedDisplay("*Provider")]
        public string Provider { get; set; } = "webhook";

        [LocalizedDisplay("*Channel")]
        public string Channel { get; set; } = "other";

        [LocalizedDisplay("*Enabled")]
        public bool Enabled { get; set; } = true;
    }
}
