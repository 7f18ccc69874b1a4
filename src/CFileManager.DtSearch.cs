/*
 * Runs a search against one index through an engine assembly loaded from a file path at run time,
 * and returns the names of the matching documents as rows of a single ITEM_PATH column in a new
 * DataSet. The engine's job object is created by type name and driven through dynamic calls. Any
 * invalid path characters in a document name are replaced with '-'. The method returns 1 when the
 * search runs and -1 when an exception occurs, and reports problems through sError.
 */
using Microsoft.Synchronization.Files;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;

namespace Wrench_FileManager {
    public partial class CFileManager {
        #region DtSearch
        /// <summary>
        /// To get the required search results using dtSearch Application.
        /// </summary>
        public int DtSearch(string sSearchCriteria, int iRowCount, string sdtSearchAppPath, string sIndexPath, ref DataSet oDsFileInfo, ref List<string> sError) {
            int iReturn = -1;
            DataTable oDtFileInfo = null;
            DataRow oDrFileInfo = null;
            Assembly oAssemblyDTSearch = null;
            dynamic oDTSearch = null;
            dynamic oResults = null;
            string sInvalidCharRemovedFileName = string.Empty;

            try {
                // The caller's DataSet is always replaced with a fresh one, so earlier contents
                // are lost even if the search later fails.
                oDsFileInfo = null;
                oDsFileInfo = new DataSet();
                oDtFileInfo = new DataTable();
                oDtFileInfo.Columns.Add("ITEM_PATH", typeof(string));
                oDsFileInfo.Tables.Add(oDtFileInfo);

                // Because the engine is bound dynamically, member names are only checked when
                // executed; a missing member throws and ends in the catch below.
                oAssemblyDTSearch = Assembly.LoadFrom(sdtSearchAppPath);
                oDTSearch = oAssemblyDTSearch.CreateInstance("dtSearch.Engine.SearchJob");
                oDTSearch.Request = sSearchCriteria;
                oDTSearch.IndexesToSearch.Add(sIndexPath);
                oDTSearch.MaxFilesToRetrieve = 100000;
                oDTSearch.Execute();
                oResults = oDTSearch.Results;

                // When the engine reports errors, only the first message is returned, no rows are
                // added, and the method still returns 1.
                if (oDTSearch.Errors.Count > 0) {
                    sError = new List<string>() { oDTSearch.Errors.Message(0) };
                }
                else {
                    for (int iResultCount = 0; iResultCount < oResults.Count; iResultCount++) {
                        // DocName is read only after GetNthDoc has been called for this index.
                        oResults.GetNthDoc(iResultCount);
                        oDrFileInfo = oDsFileInfo.Tables[0].NewRow();

                        if (oResults.DocName.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
                            for (int iInvalidCharCount = 0; iInvalidCharCount < Path.GetInvalidPathChars().Length; iInvalidCharCount++) {
                                // The first replacement starts from DocName and later ones build
                                // on that result, so "a\0b" becomes "a-b".
                                if (sInvalidCharRemovedFileName == string.Empty)
                                    sInvalidCharRemovedFileName = oResults.DocName.Replace(Path.GetInvalidPathChars()[iInvalidCharCount], '-');
                                else
                                    sInvalidCharRemovedFileName = sInvalidCharRemovedFileName.Replace(Path.GetInvalidPathChars()[iInvalidCharCount], '-');
                            }
                            oDrFileInfo["ITEM_PATH"] = sInvalidCharRemovedFileName;
                            // The reset stops the next result from starting its replacements on
                            // this document's name.
                            sInvalidCharRemovedFileName = string.Empty;
                        }
                        else
                            oDrFileInfo["ITEM_PATH"] = oResults.DocName;

                        oDsFileInfo.Tables[0].Rows.Add(oDrFileInfo);
                    }
                }
                iReturn = 1;
            }
            catch (Exception ex) {
                // Rows added before the failure stay in the DataSet.
                sError = new List<string>() { ex.Message };
                iReturn = -1;
            }
            finally {
                oDrFileInfo = null;
                oDtFileInfo = null;
                oAssemblyDTSearch = null;
                oDTSearch = null;
                oResults = null;
            }
            return iReturn;
        }
        #endregion
    }
}
