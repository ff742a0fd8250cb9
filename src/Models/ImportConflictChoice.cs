namespace DorviTia.Models;

public enum ImportConflictChoice
{
    MoveExisting,
    MoveImported
}
