namespace Production.Services.Data.CheckInSchema;

/// <summary>The kind of a check-in form field.</summary>
public enum FieldType { Unknown, Text, Number, Percent, Date, Bool, Enum, Image }

/// <summary>How much of a form row a field takes.</summary>
public enum FieldWidth { Full, Half }

/// <summary>Why a field's value is not acceptable yet.</summary>
public enum MissingReasonKind { Required, OutOfRange, EnumOption, FutureDate, TooFewImages, UnknownType }
