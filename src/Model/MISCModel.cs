namespace Scheduler.Model
{
    /* class for scheduler miscellaneous model */
    class MISCModel
    {
        public MISCModel()
        {
        }
    }
}
