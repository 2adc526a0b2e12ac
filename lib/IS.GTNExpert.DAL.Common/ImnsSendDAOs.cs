/*
 * Finds an outgoing file record by its name and sets one status on all items of a file in a single
 * UPDATE.
 */
using System.Linq;
using IS.GTNExpert.Core.Data;

namespace IS.GTNExpert.DAL.Common
{
    public class SendFileImnsDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public SendFileImnsDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public SendFileImns GetByFileName(string fileName)
        {
            // Loads the whole table and compares names in memory with C# string equality, which is
            // exact and case-sensitive. Returns null when there is no match.
            return _unitOfWork.DbSet<SendFileImns>().FirstOrDefault(x => x.FileName == fileName);
        }
    }

    public class SendItemImnsDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public SendItemImnsDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Sets the status of every car of the file.
        /// </summary>
        public void UpdateStatusSendItemImnsByFileName(long sendFileImnsId, int status, string fileName)
        {
            // Items are matched by sendFileImnsId.
            _unitOfWork.ExecuteCommand("UPDATE [dbo].[SendItemImnsSet] SET [Status] = {0} WHERE [SendFileImns_Id] = {1}", status, sendFileImnsId);
        }
    }
}
