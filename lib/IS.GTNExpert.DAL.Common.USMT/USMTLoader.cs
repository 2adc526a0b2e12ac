using System;
using System.ComponentModel;

namespace IS.GTNExpert.DAL.Common.USMT
{
    public abstract class AbstractUSMTLoader
    {
        public class USMTLoaderState
        {
            public string caption;
            public string log;
            public DateTime? NextExchangeDate;
        }

        public string usmtDatabaseName;
        public string usmtServerName;
        public string usmtDbAdminLogin;
        public string usmtDbAdminPassword;
        public bool recordLogging;

        public abstract void Start(BackgroundWorker worker, DoWorkEventArgs e);
    }

    public class USMTLoader : AbstractUSMTLoader
    {
        public bool cbCar;
        public bool cbTempReg;
        public bool cbCertificate;
        public bool cbAdmPractice;
        public bool cbSpecialDocument;
        public bool cbIgnoreErrors;
        public bool cbClearErrors;
        public bool fromExpert;
        public bool loadOld;
        public bool doBackup;
        public bool usmtTest;
        public string backupPath;
        public int packageSize;
        public int selectSize;
        public int periodInSeconds;
        public DateTime? StartDate;

        public volatile bool isEndDelete;
        public volatile bool isDeleteCertificate;
        public int countCertificateDelete;

        public override void Start(BackgroundWorker worker, DoWorkEventArgs e)
        {
            throw new NotImplementedException();
        }
    }
}
