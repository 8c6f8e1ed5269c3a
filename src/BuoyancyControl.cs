using Microsoft.SPOT;
using System.Text;
namespace CPF
{
      public static class BuoyancyControl
      {
            

            /// <summary>
            /// Holds the velocity PID gains, derived coefficients and running state in static
            /// fields. That state persists between calls until resetPVPID.
            /// </summary>
            private struct PlatVel {                // Struct is used to store all PID calculations. No reason for it to be a struct really
                // that I can think of
                // Controller Parameters
                public const double K = 80.0;
                public const double Ti = 50.0 * 1000.0;    // milliseconds
                public const double Td = 10.0;            // milliseconds
                public const double Tf = 2.0;            // milliseconds
                public const double Tt = 100.0;            // milliseconds
                public const double B = 1.0;            // Dimensionless
                public const double uLow = -1000.0 / 60.0;
                public const double uHigh = 1000.0 / 60.0;
                public const double h = 3.0;            // milliseconds

                // Composite constants - don't ever change these values
                // Unless you change the controller parameters
                public static double den = 34.0;
                /// <summary>
                /// Example with den = 34: p1 ≈ 0.1176 and p2 ≈ 0.5294.
                /// </summary>
                public static double p1 = 4.0 / den;
                public static double p2 = 18.0 / den;
                /// <summary>
                /// With K = 80, h = 3 and Ti = 50000: p3 = 0.0048, p4 = 2·10·80/2/3 ≈ 266.7 and p5
                /// = 0.03.
                /// </summary>
                public static double p3 = K * h / Ti;
                public static double p4 = 2.0 * Td * K / Tf / h;
                public static double p5 = h / Tt;

                // Now we can calculate the other PID values. Even though these belong to the current state of the app
                // the will not be lost during a reset. This is because this class is one long static struct
                public static double I = 0.0;
                public static double y1 = 0.0;
                public static double y2 = 0.0;
                public static double v = 0.0;
                public static double u = 0.0;
                public static int uCPS = 0;
            }
            // This struct is for logging PID Values
            public struct PIDLogValues {

                public double setPoint;
                public double PV;
                public double y1;
                public double y2;
                public double I;
                public double v;
                public double u;
                public double uCPS;
            }

            /// <summary>
            /// Call this before starting a new velocity control run so the integrator and filter do
            /// not carry over old values.
            /// </summary>
            public static void resetPVPID() {
                //Please refer to the PID activity for understanding how the values are actually used.
                PlatVel.I = 0.0;
                PlatVel.y1 = 0.0;
                PlatVel.y2 = 0.0;
                PlatVel.v = 0.0;
                PlatVel.u = 0.0;
                PlatVel.uCPS = 0;
            }

            private static StringBuilder sbTemp = new StringBuilder(512); // makes printing values easier

            private static PIDLogValues BCPIDLogValues;

            public static PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel) {
                  //Please refer to the PID activity for understanding how the values are actually used.

                  //Data Filter
                  PlatVel.y2 = ((PlatVel.p1 * PlatVel.y2) + PlatVel.p2 * (currentPlatVel - PlatVel.y1));
                  PlatVel.y1 += PlatVel.y2;

                  //Algorithm
                  PlatVel.v = (PlatVel.K * (1 * velocitySetPoint - PlatVel.y1) - (PlatVel.p4 * PlatVel.y2) + PlatVel.I);

                  // The output is clamped to ±1000/60 ≈ ±16.67 (rev/s).
                  if (PlatVel.v < PlatVel.uLow)
                        PlatVel.u = PlatVel.uLow;
                  else if (PlatVel.v > PlatVel.uHigh)
                        PlatVel.u = PlatVel.uHigh;
                  else PlatVel.u = PlatVel.v;

                  // The p5·(u − v) term bleeds the integrator back whenever the output is clamped.
                  // This anti-windup term is zero when there is no clamping.
                  PlatVel.I = PlatVel.I + PlatVel.p3 * (velocitySetPoint - PlatVel.y1) + PlatVel.p5 * (PlatVel.u - PlatVel.v);



                  // Converts rev/s to counts/s. For example, u = 16.67 at 2000 counts/rev gives
                  // 33333.
                  PlatVel.uCPS = (int)(PlatVel.u * configFile.COUNTSperREV);
                  // A zero output goes through extendBellows. Negative values are passed to
                  // retractBellows with their sign unchanged.
                  if (PlatVel.uCPS >= 0)
                  {
                        Elmo.extendBellows((PlatVel.uCPS));  // JV = velocity, if positive the bellows expands, dives up
                  }//Elmo.JV positive to extend, negative to retract ---> also this is .1 rev/sec per addition...for 2000 counts per rev
                  else
                  {
                        Elmo.retractBellows((PlatVel.uCPS));    // Goes down
                  }

                  BCPIDLogValues.I = PlatVel.I;
                  BCPIDLogValues.PV = currentPlatVel;
                  BCPIDLogValues.setPoint = velocitySetPoint;
                  BCPIDLogValues.u = PlatVel.u;
                  BCPIDLogValues.uCPS = PlatVel.uCPS;
                  BCPIDLogValues.v = PlatVel.v;
                  BCPIDLogValues.y1 = PlatVel.y1;
                  BCPIDLogValues.y2 = PlatVel.y2;
                  // The struct is returned by value, so the caller gets a snapshot of this step.
                  return BCPIDLogValues;
            }

      }
}
