namespace SolvaLio.PdfHelper
{
}
