/*
 * Persists the app's options as key/value pairs through the cross-platform settings plugin, and
 * exposes each one as a static property that reads or writes the store on every access. Each
 * property pairs a private key string with a typed default. A read returns the stored value, or
 * that default when the key has never been written, and a write adds or replaces the stored value.
 * Nothing is cached or validated here, so a value set anywhere is seen at the next read anywhere,
 * and any number, including zero or a negative, is stored as given.
 */
using Plugin.Settings.Abstractions;
using Plugin.Settings;

namespace AlviVik.Helpers
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Every property goes through this getter, which returns CrossSettings.Current each time;
        /// this class keeps no store of its own.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        #region Setting Constants

        /// <summary>
        /// Key strings are the names under which values are saved. Renaming one makes its property
        /// lose sight of what was saved under the old name and fall back to its default. Each of
        /// the 33 keys here is distinct; a shared key would make two properties overwrite each
        /// other.
        /// </summary>
        private const string CrossheadKey = "crosshead_key";
        /// <summary>
        /// A default field only applies while its key is unwritten, and changing one does not touch
        /// values already stored.
        /// </summary>
        private static readonly int CrossheadDefault = 0;

        private const string SerialNumberKey = "serialnumber_key";
        private static readonly string SerialNumberDefault = string.Empty;

        private const string EmailKey = "email_key";
        /// <summary>
        /// Email reads back this fixed example string until a real one is set.
        /// </summary>
        private static readonly string EmailDefault = "someone@example.com";

        private const string UnitsKey = "units_key";
        private static readonly bool UnitsDefault = false;

        private const string AutoModeKey = "automode_key";
        private static readonly bool AutoModeDefault = false;

        private const string VarSpecKey = "varspec_key";
        private static readonly bool VarSpecDefault = false;

        private const string ReadLoadKey = "readload_key";
        /// <summary>
        /// Nothing in this class checks how ReadLoad and StartLoad compare, so any pair of values
        /// can be stored.
        /// </summary>
        private static readonly double ReadLoadDefault = 0.15;

        private const string StartLoadKey = "startload_key";
        private static readonly double StartLoadDefault = 0.20;

        /// <summary>
        /// Five sets follow with the same Const, Lin, Quad and Cubic suffixes: qu, load, disp,
        /// refLoad and refDisp. In each set only Lin defaults to a nonzero value.
        /// </summary>
        private const string quConstKey = "quconst_key";
        /// <summary>
        /// Written as the integer 0 but declared double, so the getter still uses the double
        /// overload and the property stays double.
        /// </summary>
        private static readonly double quConstDefault = 0;

        private const string quLinKey = "qulin_key";
        private static readonly double quLinDefault = 24.00;

        private const string quQuadKey = "ququad_key";
        private static readonly double quQuadDefault = 0;

        private const string quCubicKey = "qucubic_key";
        private static readonly double quCubicDefault = 0;

        private const string loadConstKey = "loadconst_key";
        private static readonly double loadConstDefault = 0;

        private const string loadLinKey = "loadlin_key";
        private static readonly double loadLinDefault = 19.99;

        private const string loadQuadKey = "loadquad_key";
        private static readonly double loadQuadDefault = 0;

        private const string loadCubicKey = "loadcubic_key";
        private static readonly double loadCubicDefault = 0;

        private const string dispConstKey = "dispconst_key";
        private static readonly double dispConstDefault = 0;

        private const string dispLinKey = "displin_key";
        private static readonly double dispLinDefault = 19.99;

        private const string dispQuadKey = "dispquad_key";
        private static readonly double dispQuadDefault = 0;

        private const string dispCubicKey = "dispcubic_key";
        private static readonly double dispCubicDefault = 0;

        private const string refLoadConstKey = "refloadconst_key";
        private static readonly double refLoadConstDefault = 0;

        private const string refLoadLinKey = "refloadlin_key";
        private static readonly double refLoadLinDefault = 19.99;

        private const string refLoadQuadKey = "refloadquad_key";
        private static readonly double refLoadQuadDefault = 0;

        private const string refLoadCubicKey = "refloadcubic_key";
        private static readonly double refLoadCubicDefault = 0;

        private const string refDispConstKey = "refdispconst_key";
        private static readonly double refDispConstDefault = 0;

        private const string refDispLinKey = "refdisplin_key";
        private static readonly double refDispLinDefault = 19.99;

        private const string refDispQuadKey = "refdispquad_key";
        private static readonly double refDispQuadDefault = 0;

        private const string refDispCubicKey = "refdispcubic_key";
        private static readonly double refDispCubicDefault = 0;

        private const string ULTEnabledKey = "ultenabled_key";
        private static readonly bool ULTEnabledDefault = false;

        /// <summary>
        /// The PWave pair has only Const and Lin entries, and unlike the five sets above, both
        /// default to nonzero values.
        /// </summary>
        private const string PWaveConstKey = "pwaveconst_key";
        private static readonly double PWaveConstDefault = -12.3875;

        private const string PWaveLinKey = "pwavelin_key";
        private static readonly double PWaveLinDefault = 24.975;

        private const string FaceToFaceKey = "facetoface_key";
        private static readonly double FaceToFaceDefault = 6.97;

        /// <summary>
        /// ULTEnabled and ULTThresh are separate keys, and nothing in this class reads one when the
        /// other is set.
        /// </summary>
        private const string ULTThreshKey = "ultthresh_key";
        private static readonly double ULTThreshDefault = 1;

        #endregion


        /// <summary>
        /// Each property is a pass-through: the getter asks the store for its key with the matching
        /// default. The default's declared type picks the typed overload, so a property's type and
        /// its default's type must stay the same.
        /// </summary>
        public static int CrossheadPosition
        {
            get => AppSettings.GetValueOrDefault(CrossheadKey, CrossheadDefault);
            // Writing overwrites whatever was stored under the key. There is no check or change
            // event here, so other code sees the new value only when it next reads the property.
            set => AppSettings.AddOrUpdateValue(CrossheadKey, value);
        }

        public static string SerialNumber
        {
            get => AppSettings.GetValueOrDefault(SerialNumberKey, SerialNumberDefault);
            set => AppSettings.AddOrUpdateValue(SerialNumberKey, value);
        }

        public static string Email
        {
            get => AppSettings.GetValueOrDefault(EmailKey, EmailDefault);
            set => AppSettings.AddOrUpdateValue(EmailKey, value);
        }

        /// <summary>
        /// Units, AutoMode and VarSpec are bools that read false until set true; what each flag
        /// switches is decided by the code that reads it.
        /// </summary>
        public static bool Units
        {
            get => AppSettings.GetValueOrDefault(UnitsKey, UnitsDefault);
            set => AppSettings.AddOrUpdateValue(UnitsKey, value);
        }

        public static bool AutoMode
        {
            get => AppSettings.GetValueOrDefault(AutoModeKey, AutoModeDefault);
            set => AppSettings.AddOrUpdateValue(AutoModeKey, value);
        }

        public static bool VarSpec
        {
            get => AppSettings.GetValueOrDefault(VarSpecKey, VarSpecDefault);
            set => AppSettings.AddOrUpdateValue(VarSpecKey, value);
        }

        /// <summary>
        /// Each get calls the store again, so code that needs one consistent value through a long
        /// operation should read it once into a local.
        /// </summary>
        public static double ReadLoad
        {
            get => AppSettings.GetValueOrDefault(ReadLoadKey, ReadLoadDefault);
            set => AppSettings.AddOrUpdateValue(ReadLoadKey, value);
        }

        public static double StartLoad
        {
            get => AppSettings.GetValueOrDefault(StartLoadKey, StartLoadDefault);
            set => AppSettings.AddOrUpdateValue(StartLoadKey, value);
        }

        /// <summary>
        /// With defaults in place, reading the qu set gives Const 0, Lin 24.00, Quad 0 and Cubic 0.
        /// </summary>
        public static double quConst
        {
            get => AppSettings.GetValueOrDefault(quConstKey, quConstDefault);
            set => AppSettings.AddOrUpdateValue(quConstKey, value);
        }

        public static double quLin
        {
            get => AppSettings.GetValueOrDefault(quLinKey, quLinDefault);
            set => AppSettings.AddOrUpdateValue(quLinKey, value);
        }

        public static double quQuad
        {
            get => AppSettings.GetValueOrDefault(quQuadKey, quQuadDefault);
            set => AppSettings.AddOrUpdateValue(quQuadKey, value);
        }

        public static double quCubic
        {
            get => AppSettings.GetValueOrDefault(quCubicKey, quCubicDefault);
            set => AppSettings.AddOrUpdateValue(quCubicKey, value);
        }

        /// <summary>
        /// Until written, the load set reads Const 0, Lin 19.99, Quad 0 and Cubic 0, the same
        /// defaults as the disp, refLoad and refDisp sets.
        /// </summary>
        public static double loadConst
        {
            get => AppSettings.GetValueOrDefault(loadConstKey, loadConstDefault);
            set => AppSettings.AddOrUpdateValue(loadConstKey, value);
        }

        public static double loadLin
        {
            get => AppSettings.GetValueOrDefault(loadLinKey, loadLinDefault);
            set => AppSettings.AddOrUpdateValue(loadLinKey, value);
        }

        public static double loadQuad
        {
            get => AppSettings.GetValueOrDefault(loadQuadKey, loadQuadDefault);
            set => AppSettings.AddOrUpdateValue(loadQuadKey, value);
        }

        public static double loadCubic
        {
            get => AppSettings.GetValueOrDefault(loadCubicKey, loadCubicDefault);
            set => AppSettings.AddOrUpdateValue(loadCubicKey, value);
        }

        public static double dispConst
        {
            get => AppSettings.GetValueOrDefault(dispConstKey, dispConstDefault);
            set => AppSettings.AddOrUpdateValue(dispConstKey, value);
        }

        public static double dispLin
        {
            get => AppSettings.GetValueOrDefault(dispLinKey, dispLinDefault);
            set => AppSettings.AddOrUpdateValue(dispLinKey, value);
        }

        public static double dispQuad
        {
            get => AppSettings.GetValueOrDefault(dispQuadKey, dispQuadDefault);
            set => AppSettings.AddOrUpdateValue(dispQuadKey, value);
        }

        public static double dispCubic
        {
            get => AppSettings.GetValueOrDefault(dispCubicKey, dispCubicDefault);
            set => AppSettings.AddOrUpdateValue(dispCubicKey, value);
        }

        /// <summary>
        /// refLoad keys differ from load keys only by the ref prefix, so the two sets are stored
        /// independently and writing one leaves the other alone.
        /// </summary>
        public static double refLoadConst
        {
            get => AppSettings.GetValueOrDefault(refLoadConstKey, refLoadConstDefault);
            set => AppSettings.AddOrUpdateValue(refLoadConstKey, value);
        }

        public static double refLoadLin
        {
            get => AppSettings.GetValueOrDefault(refLoadLinKey, refLoadLinDefault);
            set => AppSettings.AddOrUpdateValue(refLoadLinKey, value);
        }

        public static double refLoadQuad
        {
            get => AppSettings.GetValueOrDefault(refLoadQuadKey, refLoadQuadDefault);
            set => AppSettings.AddOrUpdateValue(refLoadQuadKey, value);
        }

        public static double refLoadCubic
        {
            get => AppSettings.GetValueOrDefault(refLoadCubicKey, refLoadCubicDefault);
            set => AppSettings.AddOrUpdateValue(refLoadCubicKey, value);
        }

        public static double refDispConst
        {
            get => AppSettings.GetValueOrDefault(refDispConstKey, refDispConstDefault);
            set => AppSettings.AddOrUpdateValue(refDispConstKey, value);
        }

        public static double refDispLin
        {
            get => AppSettings.GetValueOrDefault(refDispLinKey, refDispLinDefault);
            set => AppSettings.AddOrUpdateValue(refDispLinKey, value);
        }

        public static double refDispQuad
        {
            get => AppSettings.GetValueOrDefault(refDispQuadKey, refDispQuadDefault);
            set => AppSettings.AddOrUpdateValue(refDispQuadKey, value);
        }

        public static double refDispCubic
        {
            get => AppSettings.GetValueOrDefault(refDispCubicKey, refDispCubicDefault);
            set => AppSettings.AddOrUpdateValue(refDispCubicKey, value);
        }

        /// <summary>
        /// ULTEnabled is stored apart from the per-file ULTWasEnabled on IncomingFile, and this
        /// class never writes one from the other.
        /// </summary>
        public static bool ULTEnabled
        {
            get => AppSettings.GetValueOrDefault(ULTEnabledKey, ULTEnabledDefault);
            set => AppSettings.AddOrUpdateValue(ULTEnabledKey, value);
        }

        /// <summary>
        /// Defaults to -12.3875, the only negative default in this class.
        /// </summary>
        public static double PWaveConst
        {
            get => AppSettings.GetValueOrDefault(PWaveConstKey, PWaveConstDefault);
            set => AppSettings.AddOrUpdateValue(PWaveConstKey, value);
        }

        public static double PWaveLin
        {
            get => AppSettings.GetValueOrDefault(PWaveLinKey, PWaveLinDefault);
            set => AppSettings.AddOrUpdateValue(PWaveLinKey, value);
        }

        /// <summary>
        /// FaceToFace is a plain double with default 6.97 and is independent of the PWave pair
        /// here.
        /// </summary>
        public static double FaceToFace
        {
            get => AppSettings.GetValueOrDefault(FaceToFaceKey, FaceToFaceDefault);
            set => AppSettings.AddOrUpdateValue(FaceToFaceKey, value);
        }

        /// <summary>
        /// ULTThresh reads 1 until set, and any double, including zero or a negative, can be
        /// stored.
        /// </summary>
        public static double ULTThresh
        {
            get => AppSettings.GetValueOrDefault(ULTThreshKey, ULTThreshDefault);
            set => AppSettings.AddOrUpdateValue(ULTThreshKey, value);
        }
    }
}
