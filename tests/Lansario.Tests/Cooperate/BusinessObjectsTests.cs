using System.Linq;
using Galdabex.Lansario.Application.Cooperate.BusinessObjects;
using Xunit;
using PLLockState = Galdabex.Lansario.Framework.CommTransferObjectData.PLLockState;

namespace Lansario.Tests.Cooperate
{
    public class BusinessObjectsTests
    {
        private static NumericInformation Setpoint(PLStation station)
        {
            // As the kernel builds an equipment output from its CSV line.
            var info = new NumericInformation { Category = Category.METER, NumberInStation = 5, IsPLLocked = PLLockState.Unlocked, ParentStation = station };
            info.ExtendedInformation = new TransmissionInformation { Information = info, TransferNumber = 5, TransferDirection = TransferDirection.ServerToClient, RoutingState = RoutingState.Success };
            station.AddNumericInformations(info);
            return info;
        }

        [Fact]
        public void Opc_write_sets_the_value_and_meets_the_rule_for_sending_it_to_the_station()
        {
            var station = new PLStation { Label = "RTU1" };
            NumericInformation info = Setpoint(station);
            var transmission = (TransmissionInformation)info.ExtendedInformation;

            // Kernel side of an OPC write: value then ToBeSend.
            info.SetValue(12);
            transmission.RoutingState = RoutingState.ToBeSend;

            Assert.Equal(12.0, info.Value);
            // Communication manager side (NotifyByInformation): Acquired + ToPLI + Received.
            Assert.True(info.Category == Category.Acquired && transmission.TransferDirection == TransferDirection.ToPLI
                && transmission.RoutingState == RoutingState.Received);
            Assert.True(info.IsUIEditable);
            Assert.Same(station, info.GetMainStation());

            // A received logical value comes as a double.
            var logical = new LogicalInformation();
            logical.SetValue(1.0);
            Assert.True(logical.Value);
        }

        [Fact]
        public void Stored_information_takes_the_lock_state_of_the_message()
        {
            var station = new PLStation { Label = "RTU1" };
            NumericInformation stored = Setpoint(station);
            NumericInformation message = Setpoint(new PLStation());
            message.IsPLLocked = PLLockState.Locked;
            message.IsPLLockedIHM = true;
            ((TransmissionInformation)message.ExtendedInformation).RoutingState = RoutingState.ToBeSend;

            Assert.True(stored.UpdateWithDiff(message, stored));
            Assert.Equal(PLLockState.Locked, stored.IsPLLocked);
            Assert.True(stored.IsPLLockedIHM);
            Assert.Equal(RoutingState.Idle, ((TransmissionInformation)stored.ExtendedInformation).RoutingState);
            Assert.False(stored.UpdateWithDiff(stored, stored));
        }

        [Fact]
        public void Diagnostics_periods_and_numbers_are_found_on_the_right_station()
        {
            var global = new GlobalStation { Label = "gls" };
            var pl = new PLStation { Label = "RTU1" };
            var diag = new LogicalInformation { Category = Category.Diagnostic, ExtendedInformation = new Diagnostic { Function = DiagnosticFunction.MainPlSupport } };
            global.AddLogicalInformations(diag);
            pl.AddLogicalInformations(diag);
            Assert.Same(pl, diag.GetMainStation());
            Assert.Equal(new Station[] { global, pl }, diag.GetStations());

            var period = new AnnualPeriod { TransfertNumber = 3, RoutingState = RoutingState.Success };
            pl.AddExploitationParameters(period);
            Assert.Same(pl, period.Station);
            Assert.Same(period, pl.ExploitationParameters.Single(x => x.TransfertNumber == 3));

            // A time slice of another day is not listed in a second one.
            var monday = new WPDay();
            var slice = new WPTimeSlice();
            monday.AddWeeklyPeriodTimeSlices(slice);
            var tuesday = new WPDay();
            tuesday.AddWeeklyPeriodTimeSlices(slice);
            Assert.Same(monday, slice.WeeklyPeriodDay);
            Assert.Empty(tuesday.WeeklyPeriodTimeSlices);

            pl.AddLogicalInformations(new LogicalInformation { NumberInStation = 1 });
            pl.AddLogicalInformations(new LogicalInformation { NumberInStation = 4 });
            Assert.Equal(2, Station.GetFirstAvailableNumberInStation(pl.ConcatInformations()));
        }
    }
}
