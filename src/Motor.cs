using System.Windows.Forms;

namespace NANCSY
{
    // One axis: the controls of its row and its state.
    public class Motor
    {
        public BigCheckBox Check;
        public Label Name;
        public TextBox Steps;
        public TextBox Velocity;
        public TextBox Target;
        public TextBox Position;
        public TextBox Comment;
        public Panel ProgressStop;

        public double Backlash;
        public double MinRange;
        public double MaxRange;
        public double ActualPosition;
        public double LastTarget;
        public double ZeroPosition;
        public int Progress;
        public bool Delta;

        public bool Running;
        public bool SlowRunning;
        public bool RunningUp;
        public bool RunningDown;
        public bool BacklashRun;
        public bool DirectionChanged;
        public bool LastDirection;
        public bool WorkerReset;
        public bool VelocityTextUpdate;

        // The up and down buttons and the last flag are taken as the form passes them; the form
        // reads none of them back from the axis.
        public Motor(BigCheckBox check, Button up, Button down, Label name, TextBox steps, TextBox velocity,
            TextBox target, TextBox position, double backlash, double minRange, double maxRange,
            double actualPosition, double lastTarget, bool delta, double zeroPosition, Panel progressStop,
            bool running, bool slowRunning, bool runningUp, bool runningDown, bool backlashRun,
            bool directionChanged, bool lastDirection, TextBox comment, int progress, bool workerReset,
            bool velocityTextUpdate, bool spare)
        {
            Check = check;
            Name = name;
            Steps = steps;
            Velocity = velocity;
            Target = target;
            Position = position;
            Backlash = backlash;
            MinRange = minRange;
            MaxRange = maxRange;
            ActualPosition = actualPosition;
            LastTarget = lastTarget;
            Delta = delta;
            ZeroPosition = zeroPosition;
            ProgressStop = progressStop;
            Running = running;
            SlowRunning = slowRunning;
            RunningUp = runningUp;
            RunningDown = runningDown;
            BacklashRun = backlashRun;
            DirectionChanged = directionChanged;
            LastDirection = lastDirection;
            Comment = comment;
            Progress = progress;
            WorkerReset = workerReset;
            VelocityTextUpdate = velocityTextUpdate;
        }
    }
}
