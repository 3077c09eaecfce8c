/*
 * Defines three SyncDirection values; None is zero, the enum's default value.
 */
namespace FENROTOR.AcaDbXMgd {
    public enum SyncDirection {
        None = 0,
        DWGtoDB = 1,
        DBtoDWG = 2
    }
}
