using System;

//  Разогрев счётчика: после перезапуска провалы не засчитываются, пока порт не начал слушать,
//  и ещё пять секунд после этого.
internal class HourWarmup
{
    /// <summary>
    /// MinValue before any Restart, so failures count at once.
    /// </summary>
    DateTime okFrom = DateTime.MinValue;    //  с какого момента провал считается
    bool pending;                           //  флаг разогрева
    public bool Pending { get { return pending; } }

    /// <summary>
    /// MaxValue keeps failures uncounted until FailOk sees the port listening.
    /// </summary>
    public void Restart() { pending = true; okFrom = DateTime.MaxValue; }

    //  true — провал засчитывается. listening — порт уже принимает соединения.
    public bool FailOk(DateTime utc, bool listening)
    {
        if (pending)
        {
            if (!listening) return false;
            pending = false;
            // The five seconds run from the first call that sees listening, not from Restart.
            okFrom = utc.AddSeconds(5);
        }
        return utc >= okFrom;
    }
}
