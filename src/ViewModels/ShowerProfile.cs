/*
 * Shower profile settings as plain mutable properties, a two-value device family enum, and a
 * static list of default profiles. AllProfiles holds seven entries: five after the Father Family
 * comment and two after the Selmelia comment. All seven carry the same values apart from Id and
 * Name, and Ids 1 and 2 repeat. App.InitAppConfig finds profiles by Id and overwrites Time in
 * place, so the list acts as shared process-wide state.
 */
using System.Collections.Generic;

namespace ShowerManager3.ViewModels
{
    /// <summary>
    /// Values follow declaration order: ShowerManagerWeb is 0 and Selmelia is 1.
    /// </summary>
    public enum FamilyDeviceType
    {
        ShowerManagerWeb,
        Selmelia
    }

    public class ShowerProfile
    {
        public int Id { get; set; }
        /// <summary>
        /// Not initialized, so a profile created without setting Name holds null.
        /// </summary>
        public string Name { get; set; }
        public int SlaveRate { get; set; }
        /// <summary>
        /// The only property App.InitAppConfig changes, from the config's ProfileTimes map matched
        /// by Id.
        /// </summary>
        public int Time { get; set; }
        public int Pause { get; set; }
        public bool RadButtonTau1Tau2Checked { get; set; }
        public bool RadButtonTOut1T2Checked { get; set; }
        public int WaterFlowRate { get; set; }
        public int WaterFlowRange { get; set; }
        public int InitialWater { get; set; }

        // Valve Control Window Region
        public int ValveInit { get; set; }
        /// <summary>
        /// ValveInit, this one, ValveExhaustFan and Diamond are set by no AllProfiles entry, so
        /// they stay at 0 there.
        /// </summary>
        public int ValveMust { get; set; }
        public int ValveExhaustFan { get; set; }
        public double Diamond { get; set; }
        public int Bleeder { get; set; }
        public int P { get; set; }
        public int I { get; set; }
        public int SecondI { get; set; }
        public int D { get; set; }
        public int ShowerFurnaceHot { get; set; }
        public int ShowerFurnaceGain { get; set; }
        public int OrientedReset { get; set; }
        public int Cooling { get; set; }
        public int AutomaticInitDelay { get; set; }
        public int DpKp { get; set; }

        /// <summary>
        /// Readonly fixes only the reference; the list and its profiles stay mutable. An Id lookup
        /// with FirstOrDefault returns the earlier of the two entries for Id 1 or 2.
        /// </summary>
        public static readonly List<ShowerProfile> AllProfiles = new()
        {
            // Father Family
            new ShowerProfile { Id = 1, Name = "Профиль 1", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 },
            new ShowerProfile { Id = 2, Name = "Профиль 2", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 },
            new ShowerProfile { Id = 3, Name = "Профиль 3", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 },
            new ShowerProfile { Id = 4, Name = "Профиль 4", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 },
            new ShowerProfile { Id = 5, Name = "Профиль 5", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 },

            // Selmelia Family
            new ShowerProfile { Id = 1, Name = "Профиль 1", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 },
            new ShowerProfile { Id = 2, Name = "Профиль 2", SlaveRate = 200, Time = 10, Pause = 10, RadButtonTau1Tau2Checked = true, RadButtonTOut1T2Checked = true, WaterFlowRate = 1, WaterFlowRange = 10, InitialWater = 1, Bleeder = 150, P = 1500, I = 1000, SecondI = 30, D = 2000, ShowerFurnaceHot = 0, ShowerFurnaceGain = 1000, OrientedReset = 0, Cooling = 0, AutomaticInitDelay = 1, DpKp = 150 }
        };
    }
}
