<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the TCPOS host: its default bill template (non-fiscal receipts, vouchers). It turns the printer image
     of a transaction (BLogic.SerializeToPrinter) into text lines: the articles, the total and the payments, amounts
     right-aligned on 40 columns. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>

  <xsl:template match="/transaction">
    <xsl:for-each select="article">
      <xsl:call-template name="line">
        <xsl:with-param name="text" select="description"/>
        <xsl:with-param name="amount" select="total-price"/>
      </xsl:call-template>
    </xsl:for-each>
    <xsl:call-template name="line">
      <xsl:with-param name="text" select="'TOTALE'"/>
      <xsl:with-param name="amount" select="total"/>
    </xsl:call-template>
    <xsl:for-each select="payment">
      <xsl:call-template name="line">
        <xsl:with-param name="text" select="description"/>
        <xsl:with-param name="amount" select="amount"/>
      </xsl:call-template>
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="line">
    <xsl:param name="text"/>
    <xsl:param name="amount"/>
    <xsl:variable name="value" select="translate(format-number($amount, '0.00'), '.', ',')"/>
    <xsl:value-of select="concat(substring(concat($text, '                                        '), 1, 40 - string-length($value)), $value, '&#10;')"/>
  </xsl:template>
</xsl:stylesheet>
