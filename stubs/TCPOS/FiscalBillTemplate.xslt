<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the TCPOS host: its default fiscal-bill template. It turns the printer image of a transaction
     (BLogic.SerializeToPrinter) into the fiscal document /transaction/fiscal-bill that the fiscal printer walks: the
     transaction numbers, the articles, the discounts and the payments (type from the host's payment type), keeping the
     elements the plug-ins add (rt-*); an invoice also keeps its lender lines and the customer's fiscal data. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>

  <xsl:template match="/transaction">
    <transaction>
      <fiscal-bill>
        <transaction>
          <xsl:copy-of select="trans-num | split-num | invoice-num | lender-lines"/>
        </transaction>
        <xsl:copy-of select="*[starts-with(name(), 'rt-')] | trans-item[@type = 'customer-fiscal-data']"/>
        <xsl:copy-of select="article | discount"/>
        <xsl:apply-templates select="payment"/>
      </fiscal-bill>
    </transaction>
  </xsl:template>

  <xsl:template match="payment">
    <payment>
      <xsl:attribute name="type">
        <xsl:choose>
          <xsl:when test="@type = 'Cash'">cash</xsl:when>
          <xsl:when test="@type = 'CreditCard'">creditcard</xsl:when>
          <xsl:when test="@type = 'SubsidyProvisioning'">subsidy</xsl:when>
          <xsl:when test="@type = 'PosPrepaidSale'">customercard</xsl:when>
          <xsl:otherwise>voucher</xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
      <xsl:copy-of select="*"/>
    </payment>
  </xsl:template>
</xsl:stylesheet>
