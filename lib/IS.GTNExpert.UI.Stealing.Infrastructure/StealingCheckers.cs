using System;
using System.Collections.Generic;
using System.Linq;
using IS.GTNExpert.Core.Data;

namespace IS.GTNExpert.UI.Stealing.Infrastructure
{
    public class StealingCarCheckResult
    {
        public CarView Car { get; set; }

        public List<IS.GTNExpert.Core.Data.Stealing> StealingList { get; set; } = new List<IS.GTNExpert.Core.Data.Stealing>();
    }

    public class StealingCarChecker
    {
        public List<StealingCarCheckResult> resultList { get; private set; } = new List<StealingCarCheckResult>();

        public void CheckCar(CarView car)
        {
            throw new NotImplementedException();
        }

        public bool ShowStealingIfFound(bool showIfNotFound)
        {
            return !resultList.Any(x => x.StealingList != null && x.StealingList.Count > 0);
        }
    }

    public class StealingSpecialDocumentChecker
    {
        public List<IS.GTNExpert.Core.Data.Stealing> StealingSpecialDocumentList { get; private set; } = new List<IS.GTNExpert.Core.Data.Stealing>();

        public bool CheckDocuments(CarView car, bool showIfNotFound)
        {
            throw new NotImplementedException();
        }
    }
}
