// How a measurement response moves the route.
internal enum AdAct { None, GoDirect, Return, ToTcp }
