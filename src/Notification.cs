/*
 * Enums for a notification's recipient kind and its message kind.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

public enum RecepientType
{
    User,
    Branch   
}

public enum NotificationType
{
    Notification,
    Command
}
