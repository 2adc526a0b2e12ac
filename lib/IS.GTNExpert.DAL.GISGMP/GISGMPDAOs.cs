using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.GISGMP
{
    public class GISGMPChargeDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public GISGMPChargeDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public GISGMPCharge GetByUIN(string uin)
        {
            return _unitOfWork.DbSet<GISGMPCharge>().FirstOrDefault(x => x.BillSupplierBillID == uin);
        }

        public List<GISGMPCharge> GetFromPguNotSended(int days)
        {
            throw new NotImplementedException();
        }

        public static void SetStatusWaitForPayment(string pguId)
        {
            throw new NotImplementedException();
        }
    }

    public class GISGMPPaymentDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public GISGMPPaymentDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public GISGMPPayment CreateGISGMPPayment(UnitOfWork unitOfWork, GISGMPPayment payment)
        {
            throw new NotImplementedException();
        }

        public void CheckLoadPaymentByPeriod(GISGMPCharge charge, GISGMPPayment payment, ref CheckResult checkResult)
        {
            throw new NotImplementedException();
        }
    }

    public class GISGMPQuittanceDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public GISGMPQuittanceDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public GISGMPQuittance CreateGISGMPQuittance(UnitOfWork unitOfWork, GISGMPQuittance quittance)
        {
            throw new NotImplementedException();
        }
    }
}
