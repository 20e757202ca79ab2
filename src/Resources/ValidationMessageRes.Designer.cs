using System.Globalization;
using System.Resources;

namespace Models.Base.Resources
{
    /// <summary>Strongly typed access to ValidationMessageRes.resx.</summary>
    public class ValidationMessageRes
    {
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("Models.Base.Resources.ValidationMessageRes", typeof(ValidationMessageRes).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string MsgUnauthorizedAccess => ResourceManager.GetString(nameof(MsgUnauthorizedAccess), Culture);

        public static string ThisRecordIsrelatedtoAnotherData => ResourceManager.GetString(nameof(ThisRecordIsrelatedtoAnotherData), Culture);
    }
}
