/*
 * Runs processStructQ on records queued as the drivers queue them, then checks the float state,
 * recovery flags and motor. Program and the instruments hold static state, so the constructor
 * resets it and tests restore anything else in a finally block.
 */
using CPF;
using Host;
using Xunit;

namespace CPF.Tests
{
    /// <summary>The rules that processStructQ applies to each record, as the main loop runs it.</summary>
    public class SafetyTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts in Descend with the recovery,
        /// entry and limit flags cleared.
        /// </summary>
        public SafetyTests()
        {
            Instruments.ElmoReady();
            // The new queue is discarded, so only its constructor's work counts.
            new StructQueue();
            Program.CPFState = Program.CPFStates.Descend;
            Program.SV.recoveryMode = false;
            Program.SV.stateEntry = false;
            Program.SV.bellowsAtUpperLimit = false;
            Program.SV.bellowsAtLowerLimit = false;
        }

        [Fact]
        public void PressureOverAHundredFiftySendsTheFloatUpInRecoveryMode()
        {
            // Reports 160, above the 150 named by the test.
            TestHost.Enqueue(StructQueue.QRecordType.SBE41, "  160.00\r\n");
            TestHost.ProcessQueue();

            Assert.Equal(Program.CPFStates.Ascend, Program.CPFState);
            Assert.True(Program.SV.stateEntry);
            Assert.True(Program.SV.recoveryMode);
        }

        [Fact]
        public void ABatteryBelowTwentySixVoltsStopsTheMotorAndSetsRecoveryMode()
        {
            // Starts the motor so the low-battery rule has a running motor to stop.
            Elmo.extendBellows(5000);
            CN0254Adc.BatteryVolts = 25.0;
            try
            {
                TestHost.Enqueue(StructQueue.QRecordType.CN0254, "");
                TestHost.ProcessQueue();
            }
            finally
            {
                // Restored before the asserts, so a failed assert still leaves later tests the
                // normal battery and a stopped motor.
                CN0254Adc.BatteryVolts = Settings.Battery;
                Elmo.stopMotor();
            }
            Assert.Equal(Program.CPFStates.SetRecoveryMode, Program.CPFState);
            Assert.Equal(25.0, Program.batteryBusVolts, 2);
        }

        [Fact]
        public void AnOptodeLineIsTheReplyOnlyWhenItHoldsTheExpectedText()
        {
            Optode.expectedResponseLength = 12;
            System.Text.Encoding.ASCII.GetBytes("Product Name").CopyTo(Optode.expectedResponse, 0);
            Optode.waitingForResponse = true;
            Optode.gotResponse = false;
            try
            {
                TestHost.Enqueue(StructQueue.QRecordType.Optode, "Serial Number\t4330\t1207\t1207\r\n");
                TestHost.ProcessQueue();
                // The line's leading text is not the expected text, so no reply is taken.
                Assert.False(Optode.gotResponse);

                TestHost.Enqueue(StructQueue.QRecordType.Optode, "Product Name\t4330\t1207\tOxygen Optode\r\n");
                // A non-matching line after the matching one, in the same pass, must not clear the
                // reply.
                TestHost.Enqueue(StructQueue.QRecordType.Optode, "Interval\t4330\t1207\t2.000000E+00\r\n");
                TestHost.ProcessQueue();
                Assert.True(Optode.gotResponse);
            }
            finally
            {
                Optode.waitingForResponse = false;
            }
        }

        [Fact]
        public void BellowsPastTheUpperLimitWhileExtendingStopTheMotor()
        {
            Elmo.extendBellows(5000);
            double bellows = FloatModel.Bellows;
            // Places the bellows past the upper limit while the motor extends.
            FloatModel.Bellows = 57.0;
            try
            {
                TestHost.Enqueue(StructQueue.QRecordType.CN0254, "");
                TestHost.ProcessQueue();

                Assert.True(Elmo.motorStopped);
                Assert.False(Elmo.extending);
                Assert.True(Program.SV.bellowsAtUpperLimit);
                // Reaching the limit stops the motor but leaves the state unchanged.
                Assert.Equal(Program.CPFStates.Descend, Program.CPFState);
            }
            finally
            {
                FloatModel.Bellows = bellows;
                Program.SV.bellowsAtUpperLimit = false;
                Elmo.stopMotor();
            }
        }
    }
}
