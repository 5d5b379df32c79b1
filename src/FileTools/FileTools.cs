// PatientDBL.cs imports the FileTools namespace, which declares no type.
namespace FileTools
{
}
