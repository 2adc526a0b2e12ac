/*
 * Callback given a charge's PguId; SMEVAgent.AddCharge invokes it after sending.
 */
namespace IS.GTNExpert.Platform.Common.Delegates
{
    public delegate void CreateEpguStatus8WithSend(string pguId);
}
