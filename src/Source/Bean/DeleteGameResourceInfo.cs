/*
 * Reports a percent, a status code and a message for deleting one named item. The code defaults to
 * 200 and the text fields to empty strings unless a caller passes other values.
 */
using System;

namespace Rennevex.Launcher.Source.Bean
{
    [Serializable]
    class DeleteGameResourceInfo
    {
        public string deleteItemName = "";
        public double percent;
        public int code = 200;
        public string message = "";
        public DeleteGameResourceInfo()
        {
        }

        public DeleteGameResourceInfo(string deleteItemName, double percent, int code = 200, string message = "")
        {
            this.deleteItemName = deleteItemName;
            this.percent = percent;
            this.code = code;
            this.message = message;
        }
    }
}
