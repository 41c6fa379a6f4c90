/*
 * Plain data record: a DateTime and two longs, Route and Direct.
 */
using System;

class Sample
{
    public DateTime T;
    public long Route;
    public long Direct;
}
