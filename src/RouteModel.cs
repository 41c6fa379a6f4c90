// What the route is doing.
internal enum RouteMode { On, Off, AutoDirect, Down }

// State of the connection, including the route's own states.
internal enum TermState { NotRunning, Full, OrdersOnly, Direct,
                        NotConnected, RouteOff, RouteDirect, RouteDown,
                        /// <summary>
                        /// Values are implicit, so adding a member earlier renumbers Connected,
                        /// which is now 8.
                        /// </summary>
                        Connected }

// Events that affect the trial.
internal enum TrialEvent { Config200, SignIn, SignOut, ConfigFail, Lang }
