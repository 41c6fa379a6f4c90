// What an authentication attempt ended with, for the windows that show one.
internal enum AuthKind { Ok, TwoFa, NeedVerify, OwnerTgOnly, Sent, Error, Limited, Fallback, Net }
