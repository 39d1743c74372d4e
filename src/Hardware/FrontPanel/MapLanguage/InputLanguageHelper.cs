using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// Input Language Helper
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Complexity due to handleing mass of key var options.")]
    public class InputLanguageHelper
        {
            private string keyBoardName;
            private string keyBoardLayoutName;
            /// <summary>
            /// Initializes a new instance of the <see cref="InputLanguageHelper"/> class.
            /// </summary>
            /// <param name="lang">The lang.</param>
            public InputLanguageHelper(InputLanguage lang)
            {
                Lang = lang;

                // The low word of the layout handle is the language id. The high word is the
                // keyboard id unless the top bit is set, in which case the language id is used for
                // both.
                int lVal = Lang.Handle.ToInt32();
                HandleLanguage = lVal & 0xFFFF;
                // The top bit is tested as a long because the int is sign-extended, so any
                // negative handle matches. For example 0x04090409 gives 0x0409 for both ids.
                if ((lVal & 2147483648L) != 0L)
                    HandleKeyboard = HandleLanguage;
                else
                    HandleKeyboard = (lVal >> 16) & 0xFFFF;

                // GetCultureInfo throws if an id is not a known culture, so construction can fail
                // on an unusual layout.
                KeyboardCI = CultureInfo.GetCultureInfo(HandleKeyboard);
                LanguageCI = CultureInfo.GetCultureInfo(HandleLanguage);
            }

            /// <summary>
            /// Gets or sets the lang.
            /// </summary>
            /// <value>The lang.</value>
            public InputLanguage Lang { get; set; }

            /// <summary>
            /// Gets or sets the handle keyboard.
            /// </summary>
            /// <value>The handle keyboard.</value>
            public int HandleKeyboard { get; set; }

            /// <summary>
            /// Gets or sets the handle language.
            /// </summary>
            /// <value>The handle language.</value>
            public int HandleLanguage { get; set; }

            /// <summary>
            /// Gets or sets the keyboard ci.
            /// </summary>
            /// <value>The keyboard ci.</value>
            public CultureInfo KeyboardCI { get; set; }

            /// <summary>
            /// Gets or sets the language ci.
            /// </summary>
            /// <value>The language ci.</value>
            public CultureInfo LanguageCI { get; set; }

            /// <summary>
            /// Gets the lang handle value.
            /// </summary>
            /// <value>The lang handle value.</value>
            public int LangHandleValue
            {
                get
                {
                    return Lang.Handle.ToInt32();
                }
            }

            /// <summary>
            /// Gets the lang handle value masked to its lower 24 bits.
            /// </summary>
            /// <value>The positive lang handle value.</value>
            public int LangHandlePositiveValue
            {
                get
                {
                    // Masking keeps the low 24 bits, so the value is never negative. For example
                    // 0xF0010409 gives 0x010409.
                    return Lang.Handle.ToInt32() & 0xFFFFFF;
                }
            }

        /// <summary>
        /// Gets the name of the keyboard.
        /// </summary>
        /// <value>The name of the keyboard.</value>
            public string KeyboardName
            {
                get
                {
                    if (keyBoardName == null)
                        LoadNames();
                    return keyBoardName;
                }
            }

            /// <summary>
            /// Gets the name of the keyboard layout.
            /// </summary>
            /// <value>The name of the keyboard layout.</value>
            public string KeyboardLayoutName
            {
                get 
                {
                    // Both names are filled in together by LoadNames, so testing keyBoardName
                    // alone is enough to decide whether the layout name is loaded.
                    if (keyBoardName == null)
                        LoadNames();
                    return keyBoardLayoutName;
                }
            }

            /// <summary>
            /// Returns a <see cref="System.String"/> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="System.String"/> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // Produces text such as "EN-US ", with a trailing space, in the same form as
                // KeyMapManager.LanguageAndKeyboardName.
                sb.AppendFormat("{0}-", LanguageCI.TwoLetterISOLanguageName.ToUpper());
                sb.AppendFormat("{0} ", KeyboardLayoutName);

                return sb.ToString();

            }

            /// <summary>
            /// Loads the names.
            /// </summary>
            private void LoadNames()
            {
                // GetKeyboardLayoutNameW reports only the active layout, so this layout is
                // switched in briefly and the previous one is restored afterwards. This changes
                // the thread's input language while it runs.
                InputLanguage lang = InputLanguage.CurrentInputLanguage;
                InputLanguage.CurrentInputLanguage = Lang;
                //use a buffer at least 9 characters long 
                StringBuilder sb = new StringBuilder(40);
                NativeMethods.GetKeyboardLayoutNameW(sb);
                keyBoardName = sb.ToString();
                InputLanguage.CurrentInputLanguage = lang;
                // The lower-cased layout id is the lookup key. An id missing from the table throws
                // KeyNotFoundException.
                keyBoardLayoutName = NativeMethods.KeyboardNamesFromId()[keyBoardName.ToLower()];
            }
        }
}
