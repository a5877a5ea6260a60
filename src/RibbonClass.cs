using ExcelDna.Integration.CustomUI;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace CodeText
{
    [ComVisible(true)]
    public class RibbonClass : ExcelRibbon
    {
        #region member
        /// <summary>
        /// getItemLabel reads DataClass.dbNameIndex for every index below this count.
        /// </summary>
        const int CNT_DB = 6;

        IRibbonUI _thisRibbon;
        #endregion

        #region event from ribbon
        public void OnLoad(IRibbonUI ribbon)
        {
            _thisRibbon = ribbon;
        }

        // 「パス」の件数
        public int drpCodeText_getItemCount(IRibbonControl control)
        {
            return CNT_DB;
        }

        // 「パス」のID
        public int drpCodeText_getItemID(IRibbonControl control, int index)
        {
            return 1 + index;
        }

        // 「パス」の名前
        public string drpCodeText_getItemLabel(IRibbonControl control, int index)
        {
            return DataClass.dbNameIndex[index];
        }

        // データベースの選択状態
        public int drpCodeText_getSelectedItemIndex(IRibbonControl control)
        {
            int dbVersion;
            // レジストリを開く
            using RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\CodeText");
            if (rk == null || rk.GetValue("DBVersion") == null)
            {
                // With no stored choice yet, index 5, the last and newest entry, is selected.
                dbVersion = 5;      // 初回起動時だけデフォルトで5
            }
            else
            { 
                dbVersion = (int)rk.GetValue("DBVersion");
                // The stored value is also the drop-down index, so anything from CNT_DB up lies
                // outside the items; it falls back to the newest entry and is written back.
                if (dbVersion >= CNT_DB)
                {
                    dbVersion = 5;  // バージョンが6以上なら5にする
                    using RegistryKey rkWrite = Registry.CurrentUser.CreateSubKey(@"Software\CodeText");
                    rkWrite.SetValue("DBVersion", dbVersion);
                }
            }
            // Opening the database here means the selected database is opened when the ribbon
            // loads, with no user action.
            DataClass.OpenDB(dbVersion);
            return dbVersion;
        }
        // DB の選択
        public void drpCodeText_onAction (IRibbonControl control, string id, int index)
        {
            using RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\CodeText");
            // The zero-based index is stored, not the id, which is index plus one.
            rk.SetValue("DBVersion", index);
            DataClass.OpenDB(index);
        }
        #endregion
    }   // end of RibbonClass
}   // end of CodeText
