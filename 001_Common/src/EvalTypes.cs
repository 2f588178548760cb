/*
 * License states as returned by the evaluation status check; CanProceed blocks only Expired
 * outright.
 */
namespace Common {
    public enum EvalTypes {
        Expired = 0,
        Eval = 1,
        Full = 2,
        NFRLicense = 3,
        MultiServer = 4,
        Consulting = 5
    }
}
