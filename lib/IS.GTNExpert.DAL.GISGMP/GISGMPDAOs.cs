using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;
using IS.GTNExpert.DAL.Common;

namespace IS.GTNExpert.DAL.GISGMP
{
    public class GISGMPChargeDAO
    {
        /// <summary>Status of an EPGU application waiting for payment.</summary>
        public const int EpguStatusWaitForPayment = 8;

        private readonly UnitOfWork _unitOfWork;

        public GISGMPChargeDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public GISGMPCharge GetByUIN(string uin)
        {
            return _unitOfWork.DbSet<GISGMPCharge>().FirstOrDefault(x => x.BillSupplierBillID == uin);
        }

        /// <summary>
        /// Charges made for EPGU applications in the last days and not yet sent to GIS GMP, oldest first.
        /// </summary>
        public List<GISGMPCharge> GetFromPguNotSended(int days)
        {
            return _unitOfWork.ExecuteQuery<GISGMPCharge>(
                "SELECT * FROM [dbo].[GISGMPChargeSet] WHERE [PguId] IS NOT NULL AND [IsSended] = 0 AND [BillDate] >= {0} ORDER BY [BillDate], [Id]",
                DateTime.Now.Date.AddDays(-days)).ToList();
        }

        /// <summary>
        /// Sent and not fully paid charges.
        /// </summary>
        public List<GISGMPCharge> GetNotPaid()
        {
            return _unitOfWork.ExecuteQuery<GISGMPCharge>(
                "SELECT * FROM [dbo].[GISGMPChargeSet] WHERE [IsSended] = 1 AND [IsPaid] = 0 ORDER BY [Id]").ToList();
        }

        /// <summary>
        /// Gives the application the status "waiting for payment"; the status goes to the portal with the next sending of
        /// statuses (SendStatementsTask).
        /// </summary>
        public static void SetStatusWaitForPayment(string pguId)
        {
            using (var unitOfWork = new UnitOfWork(false))
            {
                unitOfWork.Add(new EPGUStatementStatus { PguId = pguId, Status = EpguStatusWaitForPayment, StatusChangeDate = DateTime.Now });
                unitOfWork.SaveChanges();
            }
        }
    }

    public class GISGMPPaymentDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public GISGMPPaymentDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Adds the payment to the unit of work unless GIS GMP reported it before; returns the stored one.
        /// </summary>
        public GISGMPPayment CreateGISGMPPayment(UnitOfWork unitOfWork, GISGMPPayment payment)
        {
            var stored = unitOfWork.ExecuteQuery<GISGMPPayment>("SELECT * FROM [dbo].[GISGMPPaymentSet] WHERE [PaymentId] = {0}", payment.PaymentId)
                .FirstOrDefault();
            if (stored != null)
            {
                return stored;
            }
            payment.Id = 0;
            unitOfWork.Add(payment);
            return payment;
        }

        /// <summary>
        /// Links the stored payment to its charge and marks the charge paid once its payments cover its amount.
        /// </summary>
        public void CheckLoadPaymentByPeriod(GISGMPCharge charge, GISGMPPayment payment, ref CheckResult checkResult)
        {
            payment.GISGMPCharge_Id = charge.Id;
            _unitOfWork.ExecuteCommand("UPDATE [dbo].[GISGMPPaymentSet] SET [GISGMPCharge_Id] = {0} WHERE [Id] = {1}", charge.Id, payment.Id);
            checkResult.PaidAmount = _unitOfWork.ExecuteQuery<GISGMPPayment>("SELECT * FROM [dbo].[GISGMPPaymentSet] WHERE [GISGMPCharge_Id] = {0}", charge.Id)
                .Sum(x => x.Amount ?? 0);
            checkResult.IsPaid = checkResult.PaidAmount >= charge.TotalAmount;
            if (checkResult.IsPaid && !charge.IsPaid)
            {
                charge.IsPaid = true;
                _unitOfWork.ExecuteCommand("UPDATE [dbo].[GISGMPChargeSet] SET [IsPaid] = 1 WHERE [Id] = {0}", charge.Id);
            }
            checkResult.Message = checkResult.IsPaid
                ? $"Начисление {charge.BillSupplierBillID} оплачено."
                : $"Начисление {charge.BillSupplierBillID} оплачено частично: {checkResult.PaidAmount:0.00} из {charge.TotalAmount:0.00}.";
        }
    }

    public class GISGMPQuittanceDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public GISGMPQuittanceDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Adds the quittance to the unit of work, or takes the new status into the one stored for the same charge and payment.
        /// </summary>
        public GISGMPQuittance CreateGISGMPQuittance(UnitOfWork unitOfWork, GISGMPQuittance quittance)
        {
            var stored = unitOfWork.DbSet<GISGMPQuittance>()
                .FirstOrDefault(x => x.SupplierBillID == quittance.SupplierBillID && x.PaymentId == quittance.PaymentId);
            if (stored != null)
            {
                stored.Status = quittance.Status;
                stored.CreationDate = quittance.CreationDate;
                return stored;
            }
            quittance.Id = 0;
            unitOfWork.Add(quittance);
            return quittance;
        }
    }
}
