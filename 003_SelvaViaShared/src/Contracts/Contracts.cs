namespace SelvaVia.Contracts;
