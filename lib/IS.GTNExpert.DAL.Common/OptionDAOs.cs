/*
 * Looks up an option by inspectorate and option type, and an option type by Id. Each lookup reads
 * the whole table and filters it in memory.
 */
using System.Linq;
using IS.GTNExpert.Core.Data;

namespace IS.GTNExpert.DAL.Common
{
    public class OptionDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public OptionDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public Option Get(long inspectorateId, int optionTypeId)
        {
            // Returns null when the inspectorate has no option of this type, and the first match
            // when there are several.
            return _unitOfWork.DbSet<Option>()
                .FirstOrDefault(x => x.Inspectorate_Id == inspectorateId && x.OptionType_Id == optionTypeId);
        }
    }

    public class OptionTypeDAO
    {
        private readonly UnitOfWork _unitOfWork;

        public OptionTypeDAO(UnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public OptionType GetById(long id)
        {
            return _unitOfWork.DbSet<OptionType>().FirstOrDefault(x => x.Id == id);
        }
    }
}
