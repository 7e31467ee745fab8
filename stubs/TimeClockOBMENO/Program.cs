// Stand-in for the Time Clock OBMENO program that the helper watches, which can't be had here.
// Its apphost is named TimeClockOBMENO, so the helper started with -e TimeClockOBMENO finds it.
// It does nothing but run until it is ended.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
