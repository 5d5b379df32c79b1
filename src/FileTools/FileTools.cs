// PatientDBL.cs imports the FileTools namespace; nothing from it is used yet.
namespace FileTools
{
}
