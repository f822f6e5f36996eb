namespace AutoUpdate.Zip
{
}
