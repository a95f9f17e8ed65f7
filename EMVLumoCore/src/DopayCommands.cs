/*
 * Integer command codes 96 to 98, with NONE taking the highest value, 99.
 */
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren {
    internal enum DopayCommands {
        SendUnsentTransactions = 96,
        LockBatches = 97,
        GetReport = 98,
        NONE = 99
    }
}
