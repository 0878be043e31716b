/*
 * Loads UI translations from a semicolon-separated file whose header is Key followed by a _T and
 * _H column for each language, and applies them to Windows Forms controls by name. All
 * configuration is static state. The setters fill in the path parts and the logger.
 * LoadAvailableLanguages reads and validates the header, and LoadTranslationFor fills the shared
 * key table with one language's text and hint columns. TranslateControls then walks a control tree
 * and looks up each included control's name in that table, while the Translate overloads serve
 * single keys; lookups made before a successful load all return the question-mark form for missing
 * keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Translator
{
    /// <summary>
    /// Receives every message produced by DoLog; the class works with none set.
    /// </summary>
    public delegate void Log(string AText);

    public enum TranslationType
    {
        Text,
        Hint
    }

    /// <summary>
    /// Holds one key's text and hint for the loaded language; a default instance has both values
    /// null.
    /// </summary>
    public struct TranslationItem
    {
        public String TextValue;
        public String HintValue;
    }

    public static class Translation
    {
        /// <summary>
        /// Key-to-item table shared by all lookups; LoadTranslationFor clears and refills it, so it
        /// holds one language at a time.
        /// </summary>
        private static Dictionary<String, TranslationItem> FTranslations = new Dictionary<String, TranslationItem>();
        private static String FRelativePath = String.Empty;
        private static String FFileName = String.Empty;
        /// <summary>
        /// When not blank, replaces the executing assembly's directory as the base onto which
        /// FRelativePath and FFileName are combined.
        /// </summary>
        private static String FFullPath = String.Empty;
        /// <summary>
        /// Controls match by exact type or by their direct base type only, so a class deriving
        /// straight from Form matches but one two levels below Label does not.
        /// </summary>
        private static HashSet<Type> FIncludedTypes = new HashSet<Type> { typeof(Label), typeof(Form), typeof(GroupBox), typeof(MenuItem), typeof(Button), typeof(CheckBox), typeof(TabPage)};
        private static Log FLogger;

        /// <summary>
        /// Set relative path.
        /// </summary>
        public static void SetRelativePath(String APath)
        {
            DoLog("[TRANSLATION] Relative path set.");
            FRelativePath = APath;
        }

        /// <summary>
        /// Set translation file.
        /// </summary>
        public static void SetTranslationFile(String AFileName)
        {
            DoLog("[TRANSLATION] File name set.");
            FFileName = AFileName;
        }

        /// <summary>
        /// Set log object.
        /// </summary>
        public static void SetLogger(Log ALogger)
        {
            // Stored before logging so this call's own message is written; setters called before
            // this one log nothing.
            FLogger = ALogger;
            DoLog("[TRANSLATION] Logger set.");
        }

        /// <summary>
        /// Set INFO log.
        /// </summary>
        private static void DoLog(String AText)
        {
            // Without a logger, messages are dropped silently.
            if (FLogger == null) return;
            FLogger(AText);
        }

        /// <summary>
        /// Set full path.
        /// </summary>
        public static void SetFullPath(String APath)
        {
            FFullPath = APath;

            DoLog("[TRANSLATOR] Full path set.");
        }

        /// <summary>
        /// Load translation for specified language.
        /// </summary>
        public static bool LoadTranslationFor(String ALanguage)
        {
            DoLog(String.Format("[GET_TRANSLATION_FOR] Loading translation for '{0}'.", ALanguage));

            //Load all available languages.
            List<String> aAvailableLanguages;
            // The header is validated first; a missing file name, a missing file or a malformed
            // header ends the load here with the table unchanged.
            if(!LoadAvailableLanguages(out aAvailableLanguages))
                return false;

            //Set language 
            if (!aAvailableLanguages.Contains(ALanguage))
            {
                DoLog(String.Format("[GET_TRANSLATION_FOR] The language '{0}' was not found.", ALanguage));
                if (aAvailableLanguages.Count == 0) return false;
                // Falls back to the first language in the header, e.g. asking for 'fr' with header
                // Key;en_T;en_H;de_T;de_H loads 'en'.
                ALanguage = aAvailableLanguages[0];
            }

            try
            {
                String AAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if(!String.IsNullOrWhiteSpace(FFullPath)) AAssemblyPath = FFullPath;
                using (var stream = new StreamReader(File.OpenRead(Path.Combine(AAssemblyPath, FRelativePath, FFileName))))
                {
                    // Cleared only once the file has opened, so a failed open keeps the previous
                    // language.
                    FTranslations.Clear();

                    String ALine = stream.ReadLine();
                    List<String> aColumns = ALine.Split(';').ToList<String>();
                    // Text column position; for header Key;en_T;en_H;de_T;de_H and language 'de'
                    // this is 3, and the hint comes from column 4.
                    int aIndex = aColumns.IndexOf(ALanguage + "_T");

                    while (!stream.EndOfStream)
                    {
                        String ARow = stream.ReadLine();
                        if (!String.IsNullOrEmpty(ARow))
                        {
                            String[] aValues = ARow.Split(';');
                            // Requires the hint column to exist: with aIndex 3 a row needs at
                            // least 5 values, and shorter rows are skipped. A repeated key makes
                            // Add throw, which the catch turns into a false result with the rows
                            // read so far kept.
                            if (aValues.Length - 1 >= aIndex + 1)
                                FTranslations.Add(aValues[0], new TranslationItem { TextValue = aValues[aIndex], HintValue = aValues[aIndex + 1]});
                        }
                    }
                }
            } catch (Exception e) {
                // Any open, read or parse error is logged and reported as false.
                DoLog("[GET_TRANSLATION_FOR] Error occured while retreiving language translation. " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Load available languages.
        /// </summary>
        public static bool LoadAvailableLanguages(out List<String> ALanguages)
        {
            DoLog("[LOAD_LANGUAGES] Loading available languages.");

            ALanguages = null;

            String AAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!String.IsNullOrWhiteSpace(FFullPath)) AAssemblyPath = FFullPath;

            String ALanguagesCSV;

            // Every failure path hands back an empty list rather than null.
            if (String.IsNullOrEmpty(FFileName))
            {
                DoLog("[LOAD_LANGUAGES] The translation file is not set.");
                ALanguages = new List<String>();
                return false;
            }

            String AFilePath = Path.Combine(AAssemblyPath, FRelativePath, FFileName);

            DoLog(String.Format("[LOAD_LANGUAGES] Language file path: {0}", AFilePath));

            if (!File.Exists(AFilePath))
            {
                DoLog(String.Format("LOAD_LANGUAGES] The translation file does not exist."));
                ALanguages = new List<String>();
                return false;
            }

            try
            {
                using (var stream = new StreamReader(File.OpenRead(AFilePath)))
                {
                    if (stream.EndOfStream)
                    {
                        DoLog("[GET_LANGUAGES] File is empty.");
                        ALanguages = new List<String>();
                        return false;
                    }

                    ALanguagesCSV = stream.ReadLine();
                }
            }
            catch (Exception e)
            {
                DoLog("Error occured while retreiving language list. " + e.Message);
                ALanguages = new List<String>();
                return false;
            }

            //Cleanup.
            ALanguagesCSV = ALanguagesCSV.Trim();

            String[] aLanguages = ALanguagesCSV.Split(';');
            // A usable header needs Key plus at least one text/hint pair.
            if(aLanguages.Length < 3)
            {
                DoLog(String.Format("[GET_LANGUAGES] Only {0} column(s) found. Cannot load.", aLanguages.Length));
                ALanguages = new List<String>();
                return false;
            }

            if (!aLanguages[0].Equals("Key"))
            {
                DoLog("[GET_LANGUAGES] Column 'Key' was not found.");
                ALanguages = new List<String>();
                return false;
            }

            // After Key the columns must come in pairs, e.g. 5 columns pass while 4 fail.
            if ((aLanguages.Length - 1) % 2 != 0)
            {
                DoLog("[GET_LANGUAGES] Column count is not odd.");
                ALanguages = new List<String>();
                return false;
            }

            // Steps over pairs; the pair check above keeps i + 1 in range.
            for (int i = 1; i < aLanguages.Length; i = i + 2)
            {
                String aTranslationColumn = aLanguages[i];
                String aHintColumn = aLanguages[i + 1];

                // Removes every occurrence of each marker, not just a suffix; a pair is kept only
                // when both columns reduce to the same name, e.g. en_T and en_H both give 'en'.
                aTranslationColumn = aTranslationColumn.Replace("_T", "");
                aHintColumn = aHintColumn.Replace("_H", "");

                if (!aTranslationColumn.Equals(aHintColumn))
                {
                    DoLog(String.Format("[GET_LANGUAGES] Skipping '{0}'. The Hint value '{1}' does not match.", aTranslationColumn, aHintColumn));
                    continue;
                }

                if(ALanguages == null) ALanguages = new List<String>();
                ALanguages.Add(aTranslationColumn);
                DoLog(String.Format("[GET_LANGUAGES] '{0}' found.", aTranslationColumn));
            }

            // Still returns true when every pair was skipped, and the empty list then makes
            // LoadTranslationFor fail.
            if (ALanguages == null) ALanguages = new List<String>();

            return true;
        }

        /// <summary>
        /// Translate all controls for the specified Form.
        /// </summary>
        public static void TranslateControls(Control AParent)
        {
            //Skip if no Name property is set.
            if (!String.IsNullOrEmpty(AParent.Name))
            {
                // The key is the control name without its last three characters, e.g. 'SaveBtn'
                // looks up 'Save'; a name shorter than three characters makes Substring throw.
                if (FIncludedTypes.Contains(AParent.GetType()) || FIncludedTypes.Contains(AParent.GetType().BaseType))
                    AParent.Text = Translate(AParent.Name.Substring(0, AParent.Name.Length - 3), TranslationType.Text);
            }

            if (AParent is MenuStrip)
            {
                if ((AParent as MenuStrip).Items.Count > 0)
                {
                    // Strip items are ToolStripItems rather than Controls, so this call binds to
                    // the Component overload.
                    for (int i = 0; i < (AParent as MenuStrip).Items.Count; i++)
                        TranslateControls((AParent as MenuStrip).Items[i]);
                }
            }
            else if (AParent is ContextMenuStrip)
            {
                if ((AParent as ContextMenuStrip).Items.Count > 0)
                {
                    for (int i = 0; i < (AParent as ContextMenuStrip).Items.Count; i++)
                        TranslateControls((AParent as ContextMenuStrip).Items[i]);
                }
            }
            else if (AParent is DataGridView)
            {
                if ((AParent as DataGridView).Columns.Count > 0)
                {
                    // Column headers use the full column name as key, with nothing trimmed.
                    for (int i = 0; i < (AParent as DataGridView).Columns.Count; i++)
                        (AParent as DataGridView).Columns[i].HeaderText = Translate((AParent as DataGridView).Columns[i].Name, TranslationType.Text);
                }
            }
            else
            {
                if (AParent.Controls.Count > 0)
                {
                    for (int i = 0; i < AParent.Controls.Count; i++)
                        TranslateControls(AParent.Controls[i]);
                }
                else
                {
                    // Reached only by a CheckedListBox without child controls; each item's current
                    // text serves as its key and is replaced, so a second pass looks up the
                    // already translated text.
                    if (AParent is CheckedListBox)
                    {
                        for (int i = 0; i < (AParent as CheckedListBox).Items.Count; i++)
                            (AParent as CheckedListBox).Items[i] = TranslateText((AParent as CheckedListBox).Items[i].ToString());
                    }
                }
            }
        }

        public static void TranslateControls(Component AParent)
        {
            // Only ToolStripMenuItem is handled; separators and other strip items are left
            // untouched.
            if (AParent is ToolStripMenuItem)
            {
                ToolStripMenuItem aMenuItem = AParent as ToolStripMenuItem;

                if (!String.IsNullOrEmpty(aMenuItem.Name))
                {
                    // Same three-character trim as for controls, e.g. 'OpenMnu' looks up 'Open'.
                    aMenuItem.Text = Translate(aMenuItem.Name.Substring(0, aMenuItem.Name.Length - 3), TranslationType.Text);
                }

                // Recurses into submenus to any depth.
                if (aMenuItem.DropDownItems.Count > 0)
                {
                    for (int i = 0; i < aMenuItem.DropDownItems.Count; i++)
                        TranslateControls(aMenuItem.DropDownItems[i]);
                }
            }
        }

        public static String TranslateText(String AKey)
        {
            return Translate(AKey, TranslationType.Text);
        }

        public static String TranslateHint(String AKey)
        {
            return Translate(AKey, TranslationType.Hint);
        }

        public static String Translate(String AKey, TranslationType AType)
        {
            TranslationItem aItem;
            // Missing keys come back visibly marked, e.g. 'Save' gives '?Save?', so untranslated
            // text shows on screen.
            if (!FTranslations.TryGetValue(AKey, out aItem)) return "?" + AKey + "?";

            if (AType == TranslationType.Text) return aItem.TextValue;
            else return aItem.HintValue;
        }

        public static String TranslateWithNewLine(String AKey, TranslationType AType)
        {
            // Turns the [n] marker in stored text into real line breaks; a missing key still
            // yields the question-mark form.
            return Translate(AKey, AType).Replace("[n]", Environment.NewLine);
        }

        public static TranslationItem Translate(String AKey)
        {
            TranslationItem aItem;
            // Same missing-key marker as the string overload, set on both text and hint.
            if (!FTranslations.TryGetValue(AKey, out aItem)) return new TranslationItem { TextValue = "?" + AKey + "?", HintValue = "?" + AKey + "?" };
            return aItem;
        }

    }
}
